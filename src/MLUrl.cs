/*
 * Wraps a rebuilt page URL and its query string in an HttpRequest that has no live context.
 * Callers can then read the absolute URL, path, host and parameters through the framework's own
 * parsing.
 */
namespace PelriRia.LogParser
{
    using System;
    using System.Web;
    using System.Collections.Specialized;
    using System.IO;

    class MLUrl
    {
        #region private fields
        private string pageUrl = null;
        private string query = null;
        private HttpRequest req = null;

        #endregion

        public MLUrl(string pageUrl, string query)
        {
            this.pageUrl = pageUrl;
            this.query = query;
            // The query is passed separately, so pageUrl should not contain '?'. The request is
            // built once, and every property reads from it.
            req = new HttpRequest(string.Empty, pageUrl, query);
        }


        public string Url
        {
            get
            {
                // Scheme, host and port, followed by the request's raw URL.
                return req.Url.GetLeftPart(System.UriPartial.Authority) + req.RawUrl;
            }
        }

        public string Path
        {
            get
            {
                return req.Path;
            }
        }

        public NameValueCollection Params
        {
            get
            {
                return req.Params;
            }
        }

        public string Host
        {
            get
            {
                return req.Url.Host;
            }
        }
    }
}
