// Stand-in for the SharePoint server object model, so that the log importer runs without a farm.
// It holds only the types and members that the importer calls, and answers each of them from a
// farm description in XML whose path the SPSTUB_FARM environment variable gives
// (stubs/example/farm.xml is one). It is not SharePoint.
namespace Microsoft.SharePoint.Administration
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    public enum SPUrlZone
    {
        Default,
        Intranet,
        Internet,
        Custom,
        Extranet
    }

    public class SPFarm
    {
        private static SPFarm local;

        private SPFarm()
        {
            // SharePoint connects to the farm's configuration database; this stub reads the whole
            // farm from the XML file once, on the first use of Local, and a missing SPSTUB_FARM
            // variable makes XDocument.Load throw.
            Description = XDocument.Load(Environment.GetEnvironmentVariable("SPSTUB_FARM")).Root;
        }

        public static SPFarm Local
        {
            get
            {
                if (local == null)
                {
                    local = new SPFarm();
                }
                return local;
            }
        }

        public SPServiceCollection Services
        {
            // Each call here makes a new, empty collection, and GetValue builds a fresh
            // SPWebService from the name instead of returning a service registered in the farm as
            // SharePoint does.
            get { return new SPServiceCollection(); }
        }

        internal XElement Description { get; private set; }

        internal IEnumerable<SPWebApplication> WebApplications
        {
            get { return Description.Elements("webApplication").Select(e => new SPWebApplication(e)); }
        }
    }

    public class SPServiceCollection
    {
        public T GetValue<T>() where T : SPWebService
        {
            return GetValue<T>(string.Empty);
        }

        /// <summary>
        /// A web application belongs to the service its "service" attribute names; content ones
        /// have none.
        /// </summary>
        public T GetValue<T>(string name) where T : SPWebService
        {
            return new SPWebService(name) as T;
        }
    }

    public class SPWebService
    {
        private string name;

        internal SPWebService(string name)
        {
            this.name = name;
        }

        public IEnumerable<SPWebApplication> WebApplications
        {
            get { return SPFarm.Local.WebApplications.Where(w => ((string)w.Element.Attribute("service") ?? string.Empty) == name); }
        }
    }

    public class SPWebApplication
    {
        internal SPWebApplication(XElement element)
        {
            Element = element;
            AlternateUrls = element.Elements("alternateUrl").Select(e => new SPAlternateUrl(e)).ToList();
        }

        internal XElement Element { get; private set; }

        public string Name
        {
            get { return (string)Element.Attribute("name"); }
        }

        public List<SPAlternateUrl> AlternateUrls { get; private set; }

        public Uri GetResponseUri(SPUrlZone zone)
        {
            SPAlternateUrl url = AlternateUrls.FirstOrDefault(u => u.UrlZone == zone);
            return url == null ? null : url.Uri;
        }

        /// <summary>
        /// The web application with an alternate URL on the host and port of uri, or null.
        /// </summary>
        public static SPWebApplication Lookup(Uri uri)
        {
            return SPFarm.Local.WebApplications.FirstOrDefault(w => w.Find(uri) != null);
        }

        internal SPAlternateUrl Find(Uri uri)
        {
            return AlternateUrls.FirstOrDefault(u => string.Equals(u.Uri.Host, uri.Host, StringComparison.OrdinalIgnoreCase) && u.Uri.Port == uri.Port);
        }
    }

    public class SPAlternateUrl
    {
        internal SPAlternateUrl(XElement element)
        {
            Uri = new Uri((string)element.Attribute("url"));
            UrlZone = (SPUrlZone)Enum.Parse(typeof(SPUrlZone), (string)element.Attribute("zone"));
        }

        public Uri Uri { get; private set; }

        public SPUrlZone UrlZone { get; private set; }
    }
}

namespace Microsoft.SharePoint
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.SharePoint.Administration;

    public class SPSite : IDisposable
    {
        private XElement element;
        private string path;

        public SPSite(Guid id)
        {
            element = SPFarm.Local.Description.Descendants("site").FirstOrDefault(s => (Guid)s.Attribute("id") == id);
            if (element == null)
            {
                throw new FileNotFoundException("No site collection with the id " + id);
            }
            path = (string)element.Attribute("url");
        }

        /// <summary>
        /// The site collection of the web application that the URL's host and port name, whose
        /// URL is the longest prefix of the URL's path.
        /// </summary>
        public SPSite(string requestUrl)
        {
            Uri uri = new Uri(requestUrl);
            foreach (SPWebApplication webApp in SPFarm.Local.WebApplications)
            {
                SPAlternateUrl altUrl = webApp.Find(uri);
                if (altUrl != null)
                {
                    Zone = altUrl.UrlZone;
                    path = SPWeb.ServerRelative(requestUrl);
                    element = Longest(webApp.Element.Elements("site"), path);
                    break;
                }
            }
            if (element == null)
            {
                throw new FileNotFoundException("The site " + requestUrl + " could not be found in the Web application.");
            }
        }

        public Guid ID
        {
            get { return (Guid)element.Attribute("id"); }
        }

        public SPUrlZone Zone { get; private set; }

        public SPWeb OpenWeb()
        {
            return new SPWeb(Longest(element.Elements("web"), path));
        }

        public SPWeb OpenWeb(Guid id)
        {
            XElement web = element.Elements("web").FirstOrDefault(w => (Guid)w.Attribute("id") == id);
            if (web == null)
            {
                throw new FileNotFoundException("No web with the id " + id);
            }
            return new SPWeb(web);
        }

        /// <summary>
        /// Empty in this stub; SharePoint's Dispose releases the site's unmanaged request
        /// resources, while here an SPSite holds only XML elements.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// The element whose "url" is the path or one of its parent folders, the longest such.
        /// </summary>
        internal static XElement Longest(IEnumerable<XElement> elements, string path)
        {
            return elements.Where(e => Holds((string)e.Attribute("url"), path))
                .OrderByDescending(e => ((string)e.Attribute("url")).Length).FirstOrDefault();
        }

        private static bool Holds(string folder, string path)
        {
            return string.Equals(folder, path, StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(folder.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);
        }
    }

    public class SPWeb : IDisposable
    {
        private XElement element;

        internal SPWeb(XElement element)
        {
            this.element = element;
        }

        public Guid ID
        {
            get { return (Guid)element.Attribute("id"); }
        }

        /// <summary>
        /// The item whose file URL the URL names, or null.
        /// </summary>
        public SPListItem GetListItem(string strUrl)
        {
            XElement item = FindItem(ServerRelative(strUrl));
            return item == null ? null : new SPListItem(item);
        }

        public SPList GetListFromUrl(string strUrl)
        {
            XElement list = SPSite.Longest(element.Elements("list"), ServerRelative(strUrl));
            if (list == null)
            {
                throw new FileNotFoundException("No list holds " + strUrl);
            }
            return new SPList(list);
        }

        public SPFile GetFile(string strUrl)
        {
            string path = ServerRelative(strUrl);
            XElement item = FindItem(path);
            return new SPFile(item != null, item == null ? path : (string)item.Attribute("url"));
        }

        /// <summary>
        /// A login that the farm's directory holds, as it is or in its claims form
        /// "i:0#.w|domain\user"; its ID is its place in the directory.
        /// </summary>
        public SPUser EnsureUser(string logonName)
        {
            string login = logonName.Substring(logonName.IndexOf('|') + 1);
            List<XElement> users = SPFarm.Local.Description.Elements("user").ToList();
            int index = users.FindIndex(u => string.Equals((string)u.Attribute("login"), login, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                throw new ArgumentException("The user with the login " + logonName + " could not be found.");
            }
            // Unlike SharePoint, which adds a missing user to the site collection and takes its ID
            // from that collection's member list, this stub adds nothing and numbers the user by
            // its place in the farm's user list, so one login has the same ID in every site
            // collection.
            return new SPUser(index + 1, logonName);
        }

        public void Dispose()
        {
        }

        internal static string ServerRelative(string url)
        {
            return Uri.UnescapeDataString(url.StartsWith("/") ? url : new Uri(url).AbsolutePath);
        }

        private XElement FindItem(string path)
        {
            return element.Elements("list").Elements("item").FirstOrDefault(i => string.Equals((string)i.Attribute("url"), path, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class SPList
    {
        private XElement element;

        internal SPList(XElement element)
        {
            this.element = element;
        }

        public SPListItem GetItemById(int id)
        {
            XElement item = element.Elements("item").FirstOrDefault(i => (int)i.Attribute("id") == id);
            if (item == null)
            {
                throw new ArgumentException("Item does not exist: " + id);
            }
            return new SPListItem(item);
        }
    }

    public class SPListItem
    {
        internal SPListItem(XElement element)
        {
            Url = (string)element.Attribute("url");
            DisplayName = (string)element.Attribute("name");
        }

        public string Url { get; private set; }

        public string DisplayName { get; private set; }
    }

    public class SPFile
    {
        internal SPFile(bool exists, string serverRelativeUrl)
        {
            Exists = exists;
            ServerRelativeUrl = serverRelativeUrl;
        }

        public bool Exists { get; private set; }

        public string ServerRelativeUrl { get; private set; }
    }

    public class SPUser
    {
        internal SPUser(int id, string loginName)
        {
            ID = id;
            LoginName = loginName;
        }

        public int ID { get; private set; }

        public string LoginName { get; private set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>
        /// SharePoint runs the delegate under the application pool account with elevated rights;
        /// this stub just calls it under the caller's own identity.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}
