/*
 * A web and its site collection as a package's refList holds them; IndexOf finds an entry only by
 * the same instance, since no Equals is overridden.
 */
namespace PelriRia.SharePoint.Statistics.Info
{
    using System;

    public class MLSPWeb
    {
        public Guid id;
        public MLSPSite site;

        private MLSPWeb()
        {
        }

        public MLSPWeb(Guid webId, Guid siteId)
        {
            id = webId;
            site = new MLSPSite { id = siteId };
        }
    }

    public class MLSPSite
    {
        public Guid id;
    }
}
