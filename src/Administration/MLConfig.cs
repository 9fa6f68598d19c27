namespace PelriRia.SharePoint.Statistics.Administration
{
    using System.Configuration;

    /// <summary>
    /// The statistics settings of this machine, read from the program's configuration file.
    /// </summary>
    public class MLConfig
    {
        private static MLConfig local;

        private MLConfig()
        {
            StatDatabase = new MLStatDatabaseConfig(ConfigurationManager.ConnectionStrings["StatDatabase"].ConnectionString);
            StatServiceUrl = ConfigurationManager.AppSettings["StatServiceUrl"];
        }

        public static MLConfig Local
        {
            get
            {
                if (local == null)
                {
                    local = new MLConfig();
                }
                return local;
            }
        }

        public MLStatDatabaseConfig StatDatabase { get; private set; }

        /// <summary>
        /// The address that statistics packages are posted to.
        /// </summary>
        public string StatServiceUrl { get; private set; }
    }

    public class MLStatDatabaseConfig
    {
        public MLStatDatabaseConfig(string connectionString)
        {
            DatabaseConnectionString = connectionString;
        }

        public string DatabaseConnectionString { get; private set; }
    }
}
