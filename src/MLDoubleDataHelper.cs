/*
 * Finds, for each web and calendar day, the latest time a hit or audit entry is already stored in
 * the statistics database. The importer uses it to skip log records at or before that time. All
 * rows for a day are loaded with one query the first time that day is asked for. They stay in an
 * in-memory cache keyed by the date until ClearCache is called. GetMaxDateForWeb reads through
 * that cache and falls back to midnight of the day when the web has no stored rows.
 */
namespace PelriRia.LogParser
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;

    internal class MLDoubleDataHelper
    {
        private static MLDoubleDataHelper _instance;
        /// <summary>
        /// The outer key is a day at midnight; the inner map goes from web id to that day's latest
        /// Created time. A cached day is not queried again, so rows stored after loading are not
        /// seen until ClearCache.
        /// </summary>
        private Dictionary<DateTime, Dictionary<Guid, DateTime>> cach;

        public static MLDoubleDataHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                     _instance = new MLDoubleDataHelper();
                }
                return _instance;
            }
        }
        private MLDoubleDataHelper()
        {
            cach = new Dictionary<DateTime, Dictionary<Guid, DateTime>>();
        }


        public DateTime GetMaxDateForWeb(Guid webGuid, DateTime date)
        { 
            // Only the date part is used, so any time on the same day hits the same cache entry.
            Dictionary<Guid, DateTime> lastTimeDic =  GetLastTimeForHitsWebs(date.Date);
            if (lastTimeDic.ContainsKey(webGuid))
            { 
                return lastTimeDic[webGuid];
            }
            // The caller rejects records with a timestamp at or before this value. With no stored
            // rows, only a record at exactly 00:00:00 is skipped.
            return date.Date;
        }

        private Dictionary<Guid, DateTime> GetLastTimeForHitsWebs(DateTime date)
        {
            if (cach.ContainsKey(date))
            { return cach[date]; }

            // The connection string comes from the statistics configuration of the local farm.
            string conn = PelriRia.SharePoint.Statistics.Administration.MLConfig.Local.StatDatabase.DatabaseConnectionString;
            Dictionary<Guid, DateTime> dic = new Dictionary<Guid, DateTime>();

            using (SqlConnection sqlConn = new SqlConnection(conn))
            { 
                sqlConn.Open();

                // Created is reduced to its date with style 112 (yyyymmdd) and compared with @dt.
                // Hits rows and audit rows are merged; audit rows reach their web through item
                // version, item and list. The latest time is then taken per WebId of the matching
                // Webs row. UNION drops repeated (web, time) pairs, which does not change the
                // maximum.
                string query = @"Select 
	                                w.WebId,
	                                MAX(t.Created) as MaxCreated
                                from
                                (
                                select
	                                Web as [WebGuid],
	                                Created 
                                from Hits
                                where CONVERT(datetime, CONVERT(char(8), Created, 112)) = @dt

                                union

                                select
	                                spl.Web as [WebGuid],
	                                a.Created
                                from Audit a
                                left join SPListItemsVersions spliv on a.ListItemVersionId = spliv.Id
                                left join SPListItems spli on spliv.ListItemId = spli.Id
                                left join SPLists spl on spli.ListId = spl.Id
                                where CONVERT(datetime, CONVERT(char(8), a.Created, 112)) = @dt
                                ) as t
                                LeFT join Webs w on t.WebGuid = w.Id
                                Group by w.WebId";

                using (SqlCommand cmd = sqlConn.CreateCommand())
                {
                    cmd.CommandText = query;
                    // Midnight of the day is passed, so it matches the date-only values built in
                    // the query.
                    cmd.Parameters.AddWithValue("@dt", date.Date);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    { 
                        while (reader.Read())
                        {
                            // A hit of an unknown web or an audit row without an item groups under
                            // a null WebId, which matches no web.
                            if (reader.IsDBNull(0))
                            {
                                continue;
                            }
                            Guid webId = reader.GetGuid(0);
                            DateTime crDate = reader.GetDateTime(1);
                            Loger.Instance.WriteLine(string.Format("WebGuid = '{0}', date = '{1}'", webId, crDate.ToString()));
                            // GROUP BY returns one row per WebId, so Add never meets the same key
                            // twice.
                            dic.Add(webId, crDate);
                        }
                    }
                }
            }

            // The day is cached only after the query finishes. If the query fails, the day stays
            // uncached and is queried again on the next call.
            cach.Add(date, dic);

            return dic;
        }

        public void ClearCache()
        {
            // Drops every cached day, so the next lookup for any day queries the database again.
            cach.Clear();
        }
    }
}
