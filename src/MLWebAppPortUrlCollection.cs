namespace PelriRia.LogParser
{
    using System;
    using System.Collections.Generic;

    class MLWebAppPortUrlCollection : List<MLWebAppPortUrl>
    {
        /// <summary>
        /// The base URL (scheme, host and port) of the first web application URL on the port, or
        /// null when there is none.
        /// </summary>
        public string GetWebAppUrlByPort(int port)
        {
            foreach (MLWebAppPortUrl webApp in this)
            {
                foreach (Uri uri in webApp.Urls)
                {
                    if (uri.Port == port)
                    {
                        return uri.GetLeftPart(UriPartial.Authority);
                    }
                }
            }
            return null;
        }
    }
}
