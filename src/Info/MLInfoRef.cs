namespace PelriRia.SharePoint.Statistics.Info
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// A field of the package that names an object of the current package's refList by its
    /// index; -1 names none.
    /// </summary>
    public class MLInfoRef
    {
        [XmlAttribute]
        public int refIndex = -1;

        /// <summary>
        /// Adds the object to the refList unless it stands there already, and refers to it.
        /// </summary>
        public void StoreToRefList(object value)
        {
            List<object> refList = MLThreadContext.Current.InfoRoot.refList;
            refIndex = refList.IndexOf(value);
            if (refIndex < 0)
            {
                refIndex = refList.Count;
                refList.Add(value);
            }
        }
    }
}
