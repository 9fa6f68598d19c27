/*
 * Looks up the list item a URL points to, with elevated privileges, in the given site collection
 * and web. A URL with no request parameters is resolved directly from its full URL. With
 * parameters, the path names the list and the ID parameter names the item. Any failure during the
 * lookup is swallowed and reported as null.
 */
namespace PelriRia.LogParser
{
    using System;
    using Microsoft.SharePoint;

    class MLHelper
    {
        public static SPListItem GetListItem(MLUrl url, Guid siteId, Guid webId)
        {
            SPListItem retVal = null;
            if (url.Params.Count <= 0)
            {
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        using (SPSite site = new SPSite(siteId))
                        {
                            using (SPWeb web = site.OpenWeb(webId))
                            {
                                // retVal is captured by the delegate, which finishes before the
                                // method returns it.
                                retVal = web.GetListItem(url.Url);
                            }
                        }
                    });
                }
                catch (Exception)
                {
                }
                return retVal;
            }
            else
            {
                // With parameters present but no usable ID, the method gives up rather than trying
                // the full URL.
                string itemId = url.Params["ID"];
                if (string.IsNullOrEmpty(itemId))
                {
                    return null;
                }

                int listItemId = 0;
                // Values such as 'abc' or '1.5' fail to parse and return null without opening the
                // site.
                if (!int.TryParse(itemId, out listItemId))
                {
                    return null;
                }

                try
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        using (SPSite site = new SPSite(siteId))
                        {
                            using (SPWeb web = site.OpenWeb(webId))
                            {
                                SPList list = web.GetListFromUrl(url.Path);
                                // The path locates the list through one of its pages; for example,
                                // a form page of a list with ID=3 gives item 3 of that list.
                                retVal = list.GetItemById(listItemId);
                            }
                        }
                    });
                }
                catch (Exception)
                {
                }

                return retVal;
            }
        }
    }
}
