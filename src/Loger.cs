/*
 * Writes lines of text to a log file in the application's startup folder. It works only while the
 * static IsActive switch is set, and it goes through one shared instance that is created on first
 * use. Before each write it makes sure a writer is open and was opened on today's date; if not, it
 * opens a file with a new timestamped name, so logging moves to a new file after midnight. NewLog
 * forces a new file, and CloseLog releases the current one until the next write reopens a file.
 */
namespace PelriRia.LogParser
{
    using System;
    using System.Windows.Forms;
    using System.IO;

    internal class Loger
    {
        private const string postfix = "import_log.log";

        /// <summary>
        /// This is checked on every write and once in the constructor. Set it before the first use
        /// of Instance, or the session header lines are never written.
        /// </summary>
        public static bool IsActive { get; set; }

        /// <summary>
        /// Date the current writer was opened on. TestLogName compares it with today before each
        /// write.
        /// </summary>
        private DateTime curDate;
        private StreamWriter logWriter = null;


        private static Loger instance;
        public static Loger Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Loger();
                }
                return instance;
            }
        }
        /// <summary>
        /// The header goes through WriteLine, which opens the first file on demand.
        /// </summary>
        private Loger()
        {
            if (Loger.IsActive)
            {
                curDate = DateTime.Now.Date;
                WriteLine("=========================================================================", false);
                WriteLine(string.Format("New session begin at {0}", DateTime.Now.ToShortTimeString()), false);
            }
        }

        public void NewLog()
        {
            CreateLogWriter();
        }

        public void CloseLog()
        {
            if (logWriter != null)
            {
                logWriter.Close();
                logWriter = null;
            }
        }

        /// <summary>
        /// Each line is flushed right away, so the file is complete even if the process ends
        /// without CloseLog.
        /// </summary>
        public void WriteLine(string message, bool includeTime = true)
        {
            if (IsActive)
            {
                TestLogName();

                string text = string.Empty;

                if (includeTime)
                { 
                    text = string.Format("{0}\t{1}", DateTime.Now.ToShortTimeString(), message);
                }
                else
                {
                    text = string.Format("{0}", message);
                }

                logWriter.WriteLine(text);
                logWriter.Flush();
            }
        }

        private void TestLogName()
        {
            if (logWriter == null)
            {
                CreateLogWriter();
            }

            // A writer opened on an earlier day is replaced. For example, a writer opened at 23:59
            // and then a write at 00:01 the next day opens a new file.
            if (curDate.Equals(DateTime.Now.Date))
            {
                return;
            }
            CreateLogWriter();
        }

        private void CreateLogWriter()
        {
            if (logWriter != null)
            {
                logWriter.Close();
            }
            string logName = GetLogName();
            curDate = DateTime.Now.Date;
            // Append mode and a shared read/write lock let the file be read while logging goes on.
            // A name reused within the same second is appended to rather than overwritten.
            logWriter = new StreamWriter(new FileStream(logName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
        }

        private string GetLogName()
        {
            // The name is the current date and time to the second, followed by '_import_log.log'.
            string logName = string.Format("{0}_{1}", DateTime.Now.ToString("yyyy-MM-dd-hh-mm-ss"), postfix);
            return Path.Combine(Application.StartupPath, logName);
        }

    }
}
