/*
 * Turns one requested URL into at most one item event, either viewed or downloaded. Each event is
 * tagged with the rule that found it and the web it belongs to. Collect tries four rules in a
 * fixed order and stops at the first one that produces an event: a URL that resolves to a list
 * item, a plain GET of a non-system path, an Office web viewer page, and then the download page.
 * Events collect in ItemEvents; the importer creates one detector per record and copies that
 * collection after its single Collect call.
 */
namespace PelriRia.LogParser
{
    using System;
    using PelriRia.SharePoint.Statistics.Info;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;

    class MLEventDetector
    {
        private MLItemEventCollection eventItems;
        public MLItemEventCollection ItemEvents
        {
            get { return eventItems; }
        }

        public MLEventDetector()
        {
            eventItems = new MLItemEventCollection();
        }

        /// <summary>
        /// Order matters. The GET rule accepts almost any non-system GET, so list item resolution
        /// must run first to record a view rather than a download. '_layouts' paths are rejected by
        /// the GET rule and fall through to the viewer and download rules.
        /// </summary>
        public bool Collect(MLUrl url, string method, MLSPWeb spWeb)
        { 
            if (GetViewListItemEvents(url, spWeb))
            {  
                return true;
            }

            if (GetEdGetEvents(url, method, spWeb))
            { 
                return true;
            }

            if (GetWebAppEvent(url, spWeb))
            { 
                return true;
            }

            if (GetViewThroughDownloadAspxEvent(url, spWeb))
            { 
                return true;
            }

            return false;
        }

        bool GetEdGetEvents(MLUrl url, string method, MLSPWeb spWeb)
        {
            // Any other method, such as POST, yields no event from this rule. ToUpper makes the
            // check ignore case.
            if (!method.ToUpper().Equals("GET"))
            { 
                return false;
            }

            string virtualPath = url.Path;

            // These prefix checks are case-sensitive. A path ending in '/' is a folder or site
            // request, not a file.
            if (virtualPath.StartsWith("/_app_bin/") || virtualPath.StartsWith("/_controltemplates/") ||
               virtualPath.StartsWith("/_layouts/") || virtualPath.StartsWith("/_vti_pvt/") ||
               virtualPath.StartsWith("/_wpresources/") || virtualPath.StartsWith("/_vti_inf.html") ||
               virtualPath.StartsWith("/_catalogs/") || virtualPath.EndsWith("/"))
            { 
                //layouts url
                return false;
            }

            MLItemEvent ev = new MLItemEvent(MLItemEvent.MLItemEventType.Downloaded);
            // Only the path, without the query string, is stored as the item URL.
            ev.listItemServerRelativeUrl = url.Path;
            ev.web.StoreToRefList(spWeb);
            ev.detector = "G";
            this.eventItems.Add(ev);
            return true;
        }

        bool GetViewListItemEvents(MLUrl url, MLSPWeb spWeb)
        {
            bool retVal = false;
            try
            {
                // Null when the URL does not resolve to an item, including when the lookup fails.
                SPListItem item = MLHelper.GetListItem(url, spWeb.site.id, spWeb.id);
                if (item == null)
                { 
                    return false;
                }

                string itemUrl = item.Url;

                // An item with an empty Url produces no event, so Collect goes on to the next
                // rule.
                if (!string.IsNullOrEmpty(itemUrl))
                {
                    retVal = true;
                    MLItemEvent ev = new MLItemEvent(MLItemEvent.MLItemEventType.Viewed);
                    ev.listItemServerRelativeUrl = itemUrl;
                    ev.detector = "VLI";
                    ev.web.StoreToRefList(spWeb);
                    ItemEvents.Add(ev);
                }
                return retVal;
            }
            catch (Exception)
            {
                return false;
            }
        }

        bool GetWebAppEvent(MLUrl url, MLSPWeb spWeb)
        {
            bool retVal = false;

            string path = url.Path;
            // Viewer page prefixes are compared ignoring case. Each rule reads the item reference
            // from a request parameter.
            if (path.StartsWith("/_layouts/WordViewer.aspx", StringComparison.InvariantCultureIgnoreCase))
            {  
                retVal = GetEvent(spWeb, url.Params["id"], MLItemEvent.MLItemEventType.Viewed);
            }
            else if (path.StartsWith("/_layouts/WordEditor.aspx",StringComparison.InvariantCultureIgnoreCase))
            { 
                retVal = GetEvent(spWeb, url.Params["id"], MLItemEvent.MLItemEventType.Viewed);
            }
            else if (path.StartsWith("/_layouts/xlviewer.aspx", StringComparison.InvariantCultureIgnoreCase) ||
                path.StartsWith("/_layouts/OneNote.aspx", StringComparison.InvariantCultureIgnoreCase))
            {
                if (url.Params["Edit"] != null && url.Params["Edit"] == "1")
                {
                    retVal = GetEvent(spWeb, url.Params["id"], MLItemEvent.MLItemEventType.Viewed);
                }
                else
                {
                    retVal = GetEvent(spWeb, url.Params["id"], MLItemEvent.MLItemEventType.Viewed);
                }
            }
            else if (path.StartsWith("/_layouts/PowerPoint.aspx", StringComparison.InvariantCultureIgnoreCase))
            {
                // PowerPoint pages carry the item reference in PresentationId instead of id.
                if (url.Params["PowerPointView"] != null && url.Params["PowerPointView"] == "EditView")
                {
                    retVal = GetEvent(spWeb, url.Params["PresentationId"], MLItemEvent.MLItemEventType.Viewed);
                }
                else
                {
                    retVal = GetEvent(spWeb, url.Params["PresentationId"], MLItemEvent.MLItemEventType.Viewed);
                }
            }
            return retVal;
        }

        bool GetViewThroughDownloadAspxEvent(MLUrl url, MLSPWeb spWeb)
        { 
            bool retval = false;
            // This prefix check is case-sensitive. The file is named by the SourceUrl parameter.
            if (url.Path.StartsWith("/_layouts/download.aspx"))
            {
                string sourceUrl = url.Params["SourceUrl"];
                if (!string.IsNullOrEmpty(sourceUrl))
                {
                    // Runs with elevated rights, so the file check does not depend on the account
                    // that runs the import. The delegate runs before the call returns, so the
                    // retval it sets can be read afterwards.
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        using (SPSite site = new SPSite(spWeb.site.id))
                        { 
                            using(SPWeb web = site.OpenWeb(spWeb.id))
                            { 
                                SPFile file = web.GetFile(sourceUrl);
                                // Only an existing file counts. Its ServerRelativeUrl is stored in
                                // place of the given SourceUrl.
                                if (file != null && file.Exists)
                                {
                                    retval = true;
                                    MLItemEvent ev = new MLItemEvent(MLItemEvent.MLItemEventType.Downloaded);
                                    ev.listItemServerRelativeUrl = file.ServerRelativeUrl;
                                    ev.detector = "GDA";
                                    ev.web.StoreToRefList(spWeb);
                                    this.eventItems.Add(ev);
                                }
                            }
                        }
                    });
                }
            }
            return retval;
        }

        /// <summary>
        /// Shared by the viewer rules. A missing or empty parameter gives no event, which lets
        /// Collect try the download rule. The parameter value is stored as given and is not
        /// resolved to a file.
        /// </summary>
        bool GetEvent(MLSPWeb spWeb, string listItemUrl, MLItemEvent.MLItemEventType eventType)
        {
            bool retVal = false;
            if (!string.IsNullOrEmpty(listItemUrl))
            {
                retVal = true;
                MLItemEvent ev = new MLItemEvent(eventType);
                ev.listItemServerRelativeUrl = listItemUrl;
                ev.detector = "OWA";
                ev.web.StoreToRefList(spWeb);
                ItemEvents.Add(ev);
            }
            return retVal;
        }
    }
}
