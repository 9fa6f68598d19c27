/*
 * Collects the URLs of one named web application; MLWebAppPortUrlCollection scans them in the
 * order added, so for a shared port the first URL wins.
 */
namespace PelriRia.LogParser
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The URLs of one web application.
    /// </summary>
    class MLWebAppPortUrl
    {
        public MLWebAppPortUrl(string name)
        {
            Name = name;
            Urls = new List<Uri>();
        }

        public string Name { get; private set; }

        public List<Uri> Urls { get; private set; }

        public void AddUri(Uri uri)
        {
            Urls.Add(uri);
        }
    }
}
