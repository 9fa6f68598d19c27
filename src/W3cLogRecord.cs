/*
 * Turns one W3C data line into a lookup from field name to value that ignores case, and exposes
 * the usual IIS columns as string properties; values stay as written, so callers parse dates,
 * ports and statuses themselves and must treat "-" as no value.
 */
namespace PelriRia.LogParser
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// One data line of a W3C log, by field name. A field the #Fields directive lacks, or that the
    /// line writes as "-", reads as Empty.
    /// </summary>
    class W3cLogRecord
    {
        public const string Empty = "-";

        private Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public W3cLogRecord(string[] fields, string[] values)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                // Pairs each field with the value at the same position; W3CLog.Read checks
                // beforehand that both arrays have one length, and a field named twice, in any
                // case, keeps its last value.
                this.values[fields[i]] = values[i];
            }
        }

        private string this[string field]
        {
            get
            {
                string value;
                // For example, a log whose #Fields lacks cs-host gives "-" for Host, the same as a
                // line that writes "-" there.
                return values.TryGetValue(field, out value) ? value : Empty;
            }
            set
            {
                values[field] = value;
            }
        }

        public string Date { get { return this["date"]; } }
        public string Time { get { return this["time"]; } }
        public string ServerIp { get { return this["s-ip"]; } }
        public string ServerPort { get { return this["s-port"]; } }
        public string Method { get { return this["cs-method"]; } }
        public string UriStem { get { return this["cs-uri-stem"]; } }
        public string UriQuery { get { return this["cs-uri-query"]; } }
        public string ClientIp { get { return this["c-ip"]; } }
        public string UserAgent { get { return this["cs(User-Agent)"]; } }
        public string Referer { get { return this["cs(Referer)"]; } }
        public string ProtocolStatus { get { return this["sc-status"]; } }
        public string Host { get { return this["cs-host"]; } }

        public string UserName
        {
            get { return this["cs-username"]; }
            set { this["cs-username"] = value; }
        }
    }
}
