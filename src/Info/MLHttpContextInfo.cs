/*
 * Plain data classes for one request as a statistics package carries it: the request part holds
 * the URL, referrer, status and client, and nests browser, device and session parts, and the
 * session part nests the visitor's identity.
 */
namespace PelriRia.SharePoint.Statistics.Info
{
    using System;
    using PelriRia.SharePoint.Statistics.Info.MobileDevices;

    /// <summary>
    /// What the request tells: its URL and referrer, the client, its browser and device, and the
    /// visitor's session.
    /// </summary>
    public class MLHttpContextInfo
    {
        public bool isPage;
        public bool isAccessDenied;
        public string url;
        public string urlReferrer;
        public string userAgent;
        public int statusCode;
        public string userHostAddress;
        public string userHostName;
        public string[] userLanguages;
        /// <summary>
        /// XmlSerializer writes no element for a nested part left null, so a package may lack any
        /// of these.
        /// </summary>
        public MLHttpBrowserInfo browserInfo;
        public MLDeviceInfo deviceInfo;
        public MLHttpSessionInfo sessionInfo;
        public string pageTitle;
    }

    public class MLHttpBrowserInfo
    {
        public string browser;
        public string version;
        public string platform;
    }

    public class MLHttpSessionInfo
    {
        public Guid userId;
        public Guid sessionId;
        public bool newUser;
        public bool newSession;
        public int zone;
        public MLHttpIdentityInfo identityInfo;
    }

    public class MLHttpIdentityInfo
    {
        public bool isAuthenticated;
        public string name;
        public string authenticationType;
    }
}
