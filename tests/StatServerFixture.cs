namespace PelriRia.LogParser.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using PelriRia.SharePoint.Statistics.Administration;
    using PelriRia.SharePoint.Statistics.Info;
    using Xunit;

    /// <summary>
    /// Runs the statistics stand-in on a fresh database, with one hit of the root web stored on
    /// 2026-04-06 at 10:15:00 and a later audit row of no item that day, and the SharePoint
    /// stand-in on the example farm.
    /// </summary>
    public class StatServerFixture : IDisposable
    {
        public const string Fields = "#Fields: date time s-ip cs-method cs-uri-stem cs-uri-query s-port cs-username c-ip cs(User-Agent) cs(Referer) cs-host sc-status";

        private string run = Path.Combine(Path.GetTempPath(), "logparser-tests-" + Guid.NewGuid().ToString("N"));
        private Process server;
        private int logs;

        public StatServerFixture()
        {
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            Directory.CreateDirectory(run);
            File.WriteAllText(Path.Combine(run, "seed.sql"),
                "insert into Webs (WebId) values ('0b8e2d14-5a6c-4f3e-8b7d-2c4e6a8b0d1f');" +
                "insert into Hits (Web, Created) values (1, '2026-04-06 10:15:00');" +
                "insert into Audit (ListItemVersionId, Created) values (null, '2026-04-06 11:00:00');");
            // Under the test host System.Web takes the configuration over once it is loaded, so the
            // settings are read before.
            Assert.NotNull(MLConfig.Local.StatServiceUrl);
            Environment.SetEnvironmentVariable("SPSTUB_FARM", Path.Combine(root, "stubs/example/farm.xml"));
            ProcessStartInfo start = new ProcessStartInfo("python3", string.Format(
                "stubs/statserver.py --db {0}/stat.db --packages {0}/packages --seed {0}/seed.sql", run));
            start.WorkingDirectory = root;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            server = Process.Start(start);
            // Its first line comes once both ports listen.
            server.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Imports the lines as Main imports a log file, and returns the packages delivered.
        /// </summary>
        public List<XElement> Import(params string[] lines)
        {
            string log = Path.Combine(run, string.Format("u_ex{0}.log", ++logs));
            File.WriteAllLines(log, new string[] { Fields }.Concat(lines));
            string packages = Path.Combine(run, "packages");
            HashSet<string> before = new HashSet<string>(Directory.GetFiles(packages));

            MLLogImporter.W3cImportLog(log);
            MLThreadContext.WaitForSending();
            MLDoubleDataHelper.Instance.ClearCache();

            return Directory.GetFiles(packages).Where(f => !before.Contains(f)).OrderBy(f => f).Select(f => XElement.Load(f)).ToList();
        }

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(run, true);
        }
    }
}
