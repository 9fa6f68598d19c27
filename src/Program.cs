/*
 * Imports each W3C log named on the command line in turn, writing through Loger, and closes that
 * log only after the last file.
 */
namespace PelriRia.LogParser
{
    using System;
    using PelriRia.SharePoint.Statistics.Info;

    class Program
    {
        static void Main(string[] args)
        {
            // With no arguments the program prints the usage and returns before Loger is made
            // active.
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: PelriRia.LogParser.exe W3C-log-file [W3C-log-file ...]");
                return;
            }
            Loger.IsActive = true;
            foreach (string logFile in args)
            {
                MLLogImporter.W3cImportLog(logFile);
                // The next file reads the stored hits again, with this file's delivered.
                MLThreadContext.WaitForSending();
                MLDoubleDataHelper.Instance.ClearCache();
            }
            Loger.Instance.CloseLog();
        }
    }
}
