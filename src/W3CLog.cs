namespace PelriRia.LogParser
{
    using System;
    using System.IO;

    /// <summary>
    /// Reads an IIS W3C extended log line by line. The last #Fields directive read names the
    /// columns of the data lines that follow it.
    /// </summary>
    class W3CLog : IDisposable
    {
        private StreamReader reader;
        private string[] fields = new string[0];

        public W3CLog(string path)
        {
            reader = new StreamReader(path);
        }

        public bool EndOfLog
        {
            get { return reader.EndOfStream; }
        }

        /// <summary>
        /// Returns null for directive, comment and blank lines. A data line whose count of values
        /// differs from the fields raises MLLogImportException.
        /// </summary>
        public W3cLogRecord Read()
        {
            string line = reader.ReadLine();
            if (string.IsNullOrWhiteSpace(line))
            {
                return null;
            }
            if (line.StartsWith("#"))
            {
                if (line.StartsWith("#Fields:"))
                {
                    fields = line.Substring(8).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                }
                return null;
            }

            string[] values = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (values.Length != fields.Length)
            {
                throw new MLLogImportException("Log line does not match the #Fields directive.");
            }
            return new W3cLogRecord(fields, values);
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
