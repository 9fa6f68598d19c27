namespace PelriRia.LogParser
{
    using System;

    /// <summary>
    /// A visitor and its current session. A session ends after 30 minutes without a request.
    /// </summary>
    class MLUser
    {
        private static readonly TimeSpan sessionTimeout = TimeSpan.FromMinutes(30);

        private DateTime lastRequest;
        private string lastUrl;

        public MLUser(string loginName)
        {
            LoginName = loginName;
            VisitorId = Guid.NewGuid();
        }

        public string LoginName { get; private set; }
        public string UserAgent { get; private set; }
        public string IpAddress { get; private set; }

        /// <summary>
        /// The URL of the visitor's previous request in the session; null on its first.
        /// </summary>
        public string Referer { get; private set; }

        public Guid VisitorId { get; private set; }
        public Guid SessionId { get; private set; }
        public bool NewVisitor { get; private set; }
        public bool NewSession { get; private set; }

        public void Request(DateTime time, string userAgent, string ipAddress, string url)
        {
            NewVisitor = SessionId == Guid.Empty;
            NewSession = NewVisitor || time - lastRequest > sessionTimeout;
            if (NewSession)
            {
                SessionId = Guid.NewGuid();
                lastUrl = null;
            }
            Referer = lastUrl;
            lastUrl = url;
            lastRequest = time;
            UserAgent = userAgent;
            IpAddress = ipAddress;
        }
    }
}
