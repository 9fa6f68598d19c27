namespace PelriRia.SharePoint.Statistics.Info
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// One statistics package, serialized by its public fields. An object that several parts of
    /// the package name, such as a web, stands once in refList.
    /// </summary>
    public class MLInfoRoot
    {
        public enum MLSource
        {
            Log
        }

        public DateTime timestamp;
        public MLHttpContextInfo httpContextInfo;
        public MLSPContextInfo spContextInfo;
        public MLItemEventCollection itemEvents = new MLItemEventCollection();
        public MLSearchEventCollection searchEvent;
        public MLSource source;

        [XmlArrayItem(typeof(MLSPWeb)), XmlArrayItem(typeof(MLSPUser))]
        public List<object> refList = new List<object>();

        public MLHttpContextInfo HttpContextInfo
        {
            get { return httpContextInfo; }
        }

        public bool HasHttpContextInfo
        {
            get { return httpContextInfo != null; }
        }

        public MLSPContextInfo SPContextInfo
        {
            get { return spContextInfo; }
        }

        [XmlIgnore]
        public MLItemEventCollection ItemEvents
        {
            get { return itemEvents; }
        }
    }
}
