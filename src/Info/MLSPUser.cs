/*
 * A user as a package's refList holds it, with the web and site it was read in; there is no Equals
 * override, so an equal but separate instance gets its own entry.
 */
namespace PelriRia.SharePoint.Statistics.Info
{
    using System;

    public class MLSPUser
    {
        public int id;
        public string loginName;
        public Guid webId;
        public Guid siteId;

        private MLSPUser()
        {
        }

        public MLSPUser(int id, string loginName, Guid webId, Guid siteId)
        {
            this.id = id;
            this.loginName = loginName;
            this.webId = webId;
            this.siteId = siteId;
        }
    }
}
