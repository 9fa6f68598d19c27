namespace PelriRia.LogParser
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The visitors seen so far. A visitor is a login, or for "Anonymous" a client IP and user
    /// agent.
    /// </summary>
    class MLUserCollection
    {
        private Dictionary<string, MLUser> users = new Dictionary<string, MLUser>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Records a request of the visitor and returns the visitor with its session.
        /// </summary>
        public MLUser GetUser(string login, DateTime time, string userAgent, string clientIp, string url)
        {
            string key = login == "Anonymous" ? string.Format("{0}|{1}|{2}", login, clientIp, userAgent) : login;
            MLUser user;
            if (!users.TryGetValue(key, out user))
            {
                user = new MLUser(login);
                users.Add(key, user);
            }
            user.Request(time, userAgent, clientIp, url);
            return user;
        }
    }
}
