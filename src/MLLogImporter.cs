/*
 * Reads IIS W3C log files record by record and turns each accepted record into a statistics
 * package queued for sending. For each record it checks the fields, rebuilds the absolute URL from
 * the Host header, a port map or the farm's web application URLs, and filters out robot, system
 * and static requests. It then resolves the web, user and page title in SharePoint and skips
 * records not newer than data already stored for that web and day. Deliberate rejections are
 * MLLogImportException, grouped by message together with their record times; other failures are
 * logged one record at a time. Host lookups, known users and web application URLs are kept in
 * static state for the life of the process.
 */
namespace PelriRia.LogParser
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Web;
    using PelriRia.SharePoint.Statistics.Info;
    using PelriRia.SharePoint.Statistics.Info.MobileDevices;
    using PelriRia.SharePoint.Statistics.Utils;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;

    class MLLogImporter
    {
        #region Private fields
        /// <summary>
        /// Matched exactly against the lowercased extension of the path, so '.JS' is excluded as
        /// well.
        /// </summary>
        static string[] excludedExtensions = new string[] { 
            ".axd", 
            ".asmx", 
            ".svc", 
            ".json", 
            ".js", 
            ".png", 
            ".jpg", 
            ".gif",
            ".ashx",
            ".css",
            ".xap"
        };

        /// <summary>
        /// Maps a Host header to its base URL. Filled lazily by W3cGetMLUrl and never cleared.
        /// </summary>
        static Dictionary<string, string> hostToUrl = null;

        /// <summary>
        /// One user collection for every record and every file processed in this process.
        /// </summary>
        static MLUserCollection userCol = new MLUserCollection();

        /// <summary>
        /// Loaded once in the static constructor, so web applications added later are not found by
        /// the port lookup.
        /// </summary>
        static MLWebAppPortUrlCollection allWebAppsUrls = null;

        #endregion

        #region Static constructor
        /// <summary>
        /// Runs on first use of the class and needs access to the farm. If it throws, the type
        /// cannot be used for the rest of the process.
        /// </summary>
        static MLLogImporter()
        {
            allWebAppsUrls = GetAllWebApps();
            hostToUrl = new Dictionary<string, string>();
        }
        #endregion

        /// <summary>
        /// Get all web applications for all servers in the farm 
        /// </summary>
        public static MLWebAppPortUrlCollection GetAllWebApps()
        {
            MLWebAppPortUrlCollection retVal = new MLWebAppPortUrlCollection();
            // Content web applications come first, then the Central Administration ones.
            retVal.AddRange(GetWebAppPortUrls(SPFarm.Local.Services.GetValue<SPWebService>()));
            retVal.AddRange(GetWebAppPortUrls(SPFarm.Local.Services.GetValue<SPWebService>("WSS_Administration")));
            return retVal;
        }

        private static MLWebAppPortUrlCollection GetWebAppPortUrls(SPWebService serv)
        {
            MLWebAppPortUrlCollection retVal = new MLWebAppPortUrlCollection();
            foreach (SPWebApplication webApp in serv.WebApplications)
            {
                MLWebAppPortUrl item = new MLWebAppPortUrl(webApp.Name);
                // Every alternate URL of every zone is added, and the default-zone response URL is
                // used only when there are none. Applications that end up with no URL are left
                // out.
                if (webApp.AlternateUrls.Count > 0)
                {
                    foreach (SPAlternateUrl altUrl in webApp.AlternateUrls)
                    {
                        item.AddUri(altUrl.Uri);
                    }
                }
                else if (webApp.GetResponseUri(SPUrlZone.Default) != null)
                {
                    item.AddUri(webApp.GetResponseUri(SPUrlZone.Default));
                }

                if (item.Urls.Count > 0)
                {
                    retVal.Add(item);
                }
            }
            return retVal;
        }



        /// <summary>
        /// A bad record never stops the import of the rest of the file. Only the grouped rejection
        /// lines are written at the end.
        /// </summary>
        public static void W3cImportLog(string logFile)
        {
            // Maps each rejection message to a '; '-separated list of the record times it occurred
            // at. For example, two records rejected with 'Could not obtain url' give one line
            // listing both times.
            Dictionary<string, string> errMapDate = new Dictionary<string, string>();
            string curDate = string.Empty;
            Loger.Instance.WriteLine("Importing log from " + logFile, true);
            using (W3CLog log = new W3CLog(logFile))
            {
                while (!log.EndOfLog)
                {
                    try
                    {
                        W3cLogRecord record = log.Read();
                        // A null record is skipped without counting as a rejection.
                        if (record == null)
                        {
                            continue;
                        }
                        // Set before processing, so errors are reported with this record's time.
                        // If Read throws, the previous record's time is reported instead.
                        curDate = string.Format("{0} {1}", record.Date, record.Time);
                        W3cGenAndSendPacket(record, null);
                    }
                    catch (MLLogImportException ex)
                    {
                        if (!errMapDate.ContainsKey(ex.Message))
                        {
                            errMapDate.Add(ex.Message, curDate);
                        }
                        else
                        {
                            errMapDate[ex.Message] += string.Format("; {0}", curDate);
                        }
                    }
                    catch (Exception ex)
                    {
                        Loger.Instance.WriteLine(curDate + " : Exception " + ex.Message + "; " + ex.StackTrace, true);
                    }
                } // end while
            } // end using

            foreach (string key in errMapDate.Keys)
            { 
                Loger.Instance.WriteLine(key + " at dates : " + errMapDate[key], true);
            }
        }

        /// <summary>
        /// portAssociation is null when called from W3cImportLog. The rejections thrown here reach
        /// the caller, which groups them; every other failure is caught and logged here.
        /// </summary>
        public static void W3cGenAndSendPacket(W3cLogRecord rec, Dictionary<int, string> portAssociation)
        {
            try
            {
                if (!W3cTestRecord(rec))
                {
                    // The check requires every field used below and a status of exactly '200'.
                    throw new MLLogImportException("Some arguments are missing in log record or http status is not 200.");
                }

                // Reset MLContext in case an Exception was not raised
                // in some WCF method invocation
                MLThreadContext.ResetContext();
                MLInfoRoot infRoot = MLThreadContext.Current.InfoRoot;

                //time
                DateTime dt = DateTime.Parse(string.Format("{0} {1}", rec.Date, rec.Time)).ToLocalTime();
                // DateTime.Parse gives an unspecified-kind value, which ToLocalTime treats as UTC.
                // Log times are therefore shifted from UTC to server local time.
                infRoot.timestamp = dt;

                //url
                MLUrl mlUrl = W3cGetMLUrl(rec, portAssociation);

                // Null when no base URL could be found for the record's host or port.
                if (mlUrl == null)
                {
                    throw new MLLogImportException("Could not obtain url");
                }

                // In the logged user agent, '+' stands for a space, so it is replaced before
                // matching robot names.
                if(ExcludeFromLog(mlUrl, rec.UserAgent.Replace('+', ' ')))
                {
                    throw new MLLogImportException("Record is excluded from log by url filter");
                }

                if (rec.UserName == W3cLogRecord.Empty)
                {
                    // The exact string 'Anonymous' is what GenerateSPContext checks to skip
                    // resolving the user.
                    rec.UserName = "Anonymous";
                }

                string userAgent = rec.UserAgent != W3cLogRecord.Empty ? rec.UserAgent : string.Empty;
                userAgent = userAgent.Replace('+', ' ');

                string clIp = rec.ClientIp != W3cLogRecord.Empty ? rec.ClientIp : string.Empty;
                MLUser currentMLUser = userCol.GetUser(rec.UserName, infRoot.timestamp, userAgent, clIp, mlUrl.Url);

                string referer = rec.Referer == W3cLogRecord.Empty ? null : rec.Referer;

                // W3cTestRecord has already required '200', so this always gives 200 here.
                int statusCode = rec.ProtocolStatus != W3cLogRecord.Empty ? int.Parse(rec.ProtocolStatus) : 200;
                infRoot.httpContextInfo = GenerateHttpContext(mlUrl, currentMLUser, referer, statusCode);

                MLSPWeb mlSpWeb;
                // Also returns the web and site ids, which the duplicate check and the event
                // detector need.
                infRoot.spContextInfo = GenerateSPContext(rec.UserName, mlUrl, out mlSpWeb);

                // For example, if the stored maximum for this web and day is 10:15:00, a record at
                // 10:15:00 or earlier is rejected and 10:15:01 passes.
                if (infRoot.timestamp <= MLDoubleDataHelper.Instance.GetMaxDateForWeb(mlSpWeb.id, infRoot.timestamp.Date))
                {
                    throw new MLLogImportException("There is a record in Hits table which is newer than a current one. Current log record is skipped");
                }

                //hits
                if (infRoot.HasHttpContextInfo && !string.IsNullOrEmpty(infRoot.SPContextInfo.pageTitle))
                {
                    // A non-empty display name of the resolved item replaces the page title in the
                    // HTTP part.
                    infRoot.HttpContextInfo.pageTitle = infRoot.SPContextInfo.pageTitle;
                }

                //collecting list item events
                MLEventDetector evDet = new MLEventDetector();
                // The result is ignored, so a record with no item event is still sent as a hit.
                evDet.Collect(mlUrl, rec.Method, mlSpWeb);
                infRoot.ItemEvents.AddRange(evDet.ItemEvents);

                // Log records carry no search events, so an empty collection is set.
                infRoot.searchEvent = new MLSearchEventCollection();

                infRoot.source = MLInfoRoot.MLSource.Log;

                // Sends what was placed into the thread's current InfoRoot above.
                MLThreadContext.Current.QueueSendInformation();
                Loger.Instance.WriteLine("package sent", true);
            }
            catch (MLLogImportException)
            {
                // Rethrown unchanged so W3cImportLog can group rejections by message.
                throw;
            }
            catch (Exception ex)
            {
                Loger.Instance.WriteLine("Exception in packet processing: " + ex.ToString(), true);
            }
        }

        private static MLUrl W3cGetMLUrl(W3cLogRecord rec, Dictionary<int, string> portAssociation)
        {
            string baseUrl = null;

            //Исходя из порта определим базовый url
            int port = int.Parse(rec.ServerPort);
            // The port map is used only when the record has no Host header. Otherwise the host
            // decides, and the farm-wide port lookup is the last resort. A non-numeric port makes
            // int.Parse throw, and the caller logs that failure.
            if (portAssociation != null && portAssociation.ContainsKey(port) && rec.Host == W3cLogRecord.Empty)
            {
                baseUrl = portAssociation[port];
            }
            else if (rec.Host != W3cLogRecord.Empty)
            {
                if (hostToUrl.ContainsKey(rec.Host))
                {
                    baseUrl = hostToUrl[rec.Host];
                }
                else
                {
                    // The lookup assumes http. The default zone's response URL is preferred, then
                    // the first alternate URL, then the bare host.
                    SPWebApplication webApp = SPWebApplication.Lookup(new Uri(string.Format("http://{0}", rec.Host)));
                    //Определим базовый урл из хоста
                    Uri uri = webApp.GetResponseUri(SPUrlZone.Default);
                    if(uri == null && webApp.AlternateUrls.Count > 0)
                    {
                        uri = webApp.AlternateUrls[0].Uri;
                    }
                    if (uri == null)
                    {
                        baseUrl = string.Format("http://{0}", rec.Host);
                    }
                    else
                    {
                        baseUrl = uri.AbsoluteUri;
                    }
                    // Cached per host, including the bare-host fallback, so SharePoint is asked
                    // about each host only once.
                    hostToUrl.Add(rec.Host, baseUrl);
                }
            }
            else
            {
                baseUrl = allWebAppsUrls.GetWebAppUrlByPort(port);
            }

            // An unknown port with no Host header leaves baseUrl empty, and the record is rejected
            // upstream.
            if (string.IsNullOrEmpty(baseUrl))
            {
                return null;
            }

            return new MLUrl(CombineUrl(baseUrl, rec.UriStem), rec.UriQuery == W3cLogRecord.Empty ? string.Empty : rec.UriQuery);
        }

        /// <summary>
        /// Rejects records missing any field used later, records with any status other than exactly
        /// '200', and requests whose query contains 'DXCache=ASP.' in any case.
        /// </summary>
        private static bool W3cTestRecord(W3cLogRecord rec)
        {
            if (rec.Date == W3cLogRecord.Empty)
            {
                return false;
            }
            if (rec.Time == W3cLogRecord.Empty)
            {
                return false;
            }

            if (rec.ServerIp == W3cLogRecord.Empty)
            {
                return false;
            }
            if (rec.ServerPort == W3cLogRecord.Empty)
            {
                return false;
            }

            if (rec.UriStem == W3cLogRecord.Empty)
            {
                return false;
            }

            if (rec.Method == W3cLogRecord.Empty)
            {
                return false;
            }

            if (rec.ProtocolStatus != "200")
            {
                return false;
            }

            if (rec.UriQuery.IndexOf("DXCache=ASP.", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                //DevEx cache file
                return false;
            }

            return true;
        }

        private static string GetHostNameFromIp(string Ip)
        {
            return System.Net.Dns.GetHostEntry(Ip).HostName;
        }

        /// <summary>
        /// Returns true for requests that should not be counted: search robot and WebDAV agents,
        /// blank.htm, folder URLs, files with an excluded extension, and system-folder paths that
        /// are not .aspx pages. Any URL longer than 1000 characters is also excluded.
        /// </summary>
        private static bool ExcludeFromLog(MLUrl url, string userAgent)
        {
            if (!string.IsNullOrEmpty(userAgent))
            {
                if (userAgent.Contains("MS Search 6.0 Robot") || userAgent.Contains("Microsoft-WebDAV-MiniRedir"))
                {
                    return true;
                }
            }

            if (url.Path.EndsWith("blank.htm", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            string path = url.Path;

            // A trailing '/' means a folder or site root request.
            if (path.EndsWith("/"))
            {
                return true;
            }

            bool retVal = false;

            //исключения
            if (path.EndsWith("/_vti_bin/search.asmx", StringComparison.InvariantCultureIgnoreCase) ||
                path.EndsWith("/mlsearch.asmx", StringComparison.InvariantCultureIgnoreCase))
            {
                //не трогать
            }
            else if (ExcludeByExtension(path))
            {
                // This check comes after the search service test, so '.asmx' exclusion does not
                // drop those two services.
                retVal = true;
            }
            else if (path.EndsWith(".aspx", StringComparison.InvariantCultureIgnoreCase))
            {
                //все .aspx пропускаем
            }
            else
            {
                // Reached only for paths with no excluded extension that do not end in .aspx. For
                // example, '/_wpresources/x/a.txt' is excluded, while '/Docs/a.docx' is kept.
                // These prefix checks are case-sensitive.
                retVal = path.StartsWith("/_app_bin/") || path.StartsWith("/_controltemplates/") ||
                     path.StartsWith("/_vti_pvt/") || path.StartsWith("/_wpresources/") ||
                     path.StartsWith("/_vti_bin/") || path.StartsWith("/_vti_inf.html");
            }

            // Applied last, so it overrides every keep decision above, including the search
            // service pages.
            if (url.Url.Length > 1000)
            {
                //исключаем, т.к. строки в таблице хитс имеют ограничение на длину URL
                retVal = true;
            }

            return retVal;
        }

        private static bool ExcludeByExtension(string path)
        {
            bool retVal = false;

            // For example, '/lib/app.min.JS' gives '.JS', which is lowered to '.js' and excluded.
            // A path with no extension gives false.
            string ext = System.IO.Path.GetExtension(path);

            if (!string.IsNullOrEmpty(ext))
            {
                ext = ext.ToLowerInvariant();

                foreach (string exN in excludedExtensions)
                {
                    if (exN == ext)
                    {
                        retVal = true;
                        break;
                    }
                }
            }

            return retVal;
        }

        private static string CombineUrl(string url1, string url2)
        {
            // Trims the slashes on both sides so exactly one '/' joins the two parts.
            return string.Format("{0}/{1}", url1.TrimEnd('/'), url2.TrimStart('/'));
        }

        /// <summary>
        /// Opens the site and web that contain the URL, with elevated rights, to get their ids. For
        /// a login other than 'Anonymous' it ensures the user in that web. It then looks up the
        /// item behind the URL for the page title. A user that cannot be resolved is logged, and
        /// the context is left without a current user.
        /// </summary>
        private static MLSPContextInfo GenerateSPContext(string userLogin, MLUrl url, out MLSPWeb mlSpWeb)
        {
            MLSPContextInfo retInf = new MLSPContextInfo();
            Guid webId = Guid.Empty;
            Guid siteId = Guid.Empty;
            int userID = -1;
            string loginName = string.Empty;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {                
                using (SPSite site = new SPSite(url.Url))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPUser spUser = null;
                        siteId = site.ID;
                        webId = web.ID;
                        if (userLogin != "Anonymous")
                        {
                            try
                            {
                                // A login containing '|' is given the 'i:' prefix before
                                // EnsureUser, so it is passed in claims form.
                                if (userLogin.Contains("|"))
                                {
                                    spUser = web.EnsureUser(string.Format("i:{0}", userLogin));
                                }
                                else
                                {
                                    spUser = web.EnsureUser(userLogin);
                                }
                            }
                            catch (Exception ex)
                            {
                                Loger.Instance.WriteLine("User not recognized: " + userLogin + " ; " + ex.ToString(), true);
                            }
                        }
                        if (spUser != null)
                        {
                            userID = spUser.ID;
                            loginName = spUser.LoginName;
                        }
                    }
                }
            });
            // Built after the delegate returns, from the values the delegate captured.
            mlSpWeb = new MLSPWeb(webId, siteId);
            retInf.web.StoreToRefList(mlSpWeb);
            // The current user is set only when EnsureUser returned a user.
            if (userID != -1 && !string.IsNullOrEmpty(loginName))
            {
                MLSPUser user = new MLSPUser(userID, loginName, webId, siteId);
                retInf.currentUser.StoreToRefList(user);
            }

            retInf.pageTitle = "";

            // A second elevated lookup by site and web id. The page title stays empty when there
            // is no item or its display name is empty.
            SPListItem item = MLHelper.GetListItem(url, siteId, webId);
                        
            if (item != null)
            {
                string pageTitle = item.DisplayName;
                if (!string.IsNullOrEmpty(pageTitle))
                {
                    retInf.pageTitle = pageTitle;
                }
            }

            return retInf;
        }

        /// <summary>
        /// Builds the HTTP part of the package from the rebuilt URL and the tracked user. Fields
        /// that a live request would supply, such as host name, languages and authentication type,
        /// get fixed or derived values.
        /// </summary>
        private static MLHttpContextInfo GenerateHttpContext(MLUrl url, MLUser mlUser, string refererUrl, int statusCode)
        {
            MLHttpContextInfo retInf = new MLHttpContextInfo();
            retInf.isPage = url.Path.EndsWith(".aspx", StringComparison.InvariantCultureIgnoreCase);
            // For the access-denied page, the referrer is taken from its Source parameter instead.
            retInf.isAccessDenied = url.Path.IndexOf("/_layouts/AccessDenied.aspx", StringComparison.InvariantCultureIgnoreCase) >= 0;
            retInf.url = url.Url;
            if (!retInf.isAccessDenied)
            {
                retInf.urlReferrer = refererUrl;
                if (retInf.urlReferrer == null)
                {
                    // With no logged referer, the referer held by the user collection for this
                    // user is used.
                    retInf.urlReferrer = mlUser.Referer;
                }
            }
            else
            {
                // Takes everything after the first 'Source=' to the end of the URL. For example,
                // '?Source=%2Fsites%2Fa&Type=list' decodes to '/sites/a&Type=list'.
                int idx = retInf.url.IndexOf("Source=");
                if (idx >= 0)
                {
                    retInf.urlReferrer = System.Web.HttpUtility.UrlDecode(retInf.url.Substring(idx + 7));
                }
            }
            retInf.userAgent = mlUser.UserAgent;
            retInf.statusCode = statusCode;

            retInf.userHostAddress = mlUser.IpAddress;

            // The host name is set to the IP address; no reverse lookup is done.
            retInf.userHostName = retInf.userHostAddress;
            retInf.userLanguages = new string[] { "en-US" };

            retInf.browserInfo = new MLHttpBrowserInfo();
            UserAgInfo ua_inf = UserAgentParser.GetUserAgentInfo(mlUser.UserAgent);
            retInf.browserInfo.browser = ua_inf.browser;
            retInf.browserInfo.version = ua_inf.browserVersion;
            retInf.browserInfo.platform = ua_inf.platform;
            // Device details are parsed only when the user agent is recognised as mobile.
            if (ua_inf.isMobile)
            {
                retInf.deviceInfo = MLDeviceInfoParser.Parse(retInf.userAgent);
            }

            int zone = 0;
            // The zone of the site that holds the URL, stored as the integer value of SPUrlZone.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(url.Url))
                {
                    zone = (int)site.Zone;
                }
            });

            retInf.sessionInfo = new MLHttpSessionInfo();
            retInf.sessionInfo.userId = mlUser.VisitorId;
            retInf.sessionInfo.sessionId = mlUser.SessionId;
            retInf.sessionInfo.newUser = mlUser.NewVisitor;
            retInf.sessionInfo.newSession = mlUser.NewSession;
            retInf.sessionInfo.zone = zone;

            retInf.sessionInfo.identityInfo = new MLHttpIdentityInfo();
            // Authentication depends only on the login not being exactly 'Anonymous'.
            if (mlUser.LoginName != "Anonymous")
            {
                retInf.sessionInfo.identityInfo.isAuthenticated = true;
            }
            else
            {
                retInf.sessionInfo.identityInfo.isAuthenticated = false;
            }
            retInf.sessionInfo.identityInfo.name = mlUser.LoginName;
            retInf.sessionInfo.identityInfo.authenticationType = "";

            return retInf;
        }
    }
}
