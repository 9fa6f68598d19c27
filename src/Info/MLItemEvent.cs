namespace PelriRia.SharePoint.Statistics.Info
{
    using System.Collections.Generic;

    /// <summary>
    /// A list item viewed or downloaded; detector tags the rule that found it.
    /// </summary>
    public class MLItemEvent
    {
        public enum MLItemEventType
        {
            Viewed,
            Downloaded
        }

        public MLItemEventType eventType;
        public string listItemServerRelativeUrl;
        public string detector;
        public MLInfoRef web = new MLInfoRef();

        private MLItemEvent()
        {
        }

        public MLItemEvent(MLItemEventType eventType)
        {
            this.eventType = eventType;
        }
    }

    public class MLItemEventCollection : List<MLItemEvent>
    {
    }

    /// <summary>
    /// The search events of a request.
    /// </summary>
    public class MLSearchEventCollection : List<object>
    {
    }
}
