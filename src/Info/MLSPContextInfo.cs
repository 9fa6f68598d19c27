namespace PelriRia.SharePoint.Statistics.Info
{
    /// <summary>
    /// What the farm tells of the request: its web, the user and the page title.
    /// </summary>
    public class MLSPContextInfo
    {
        public MLInfoRef web = new MLInfoRef();
        public MLInfoRef currentUser = new MLInfoRef();
        public string pageTitle;
    }
}
