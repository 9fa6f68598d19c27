namespace PelriRia.LogParser.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using System.Xml.Linq;
    using System.Xml.XPath;
    using Xunit;

    public class ImportTests : IClassFixture<StatServerFixture>
    {
        const string Firefox = "Mozilla/5.0+(Windows+NT+10.0;+rv:121.0)+Gecko/20100101+Firefox/121.0";
        const string Android = "Mozilla/5.0+(Linux;+Android+10;+SM-G973F)+AppleWebKit/537.36+(KHTML,+like+Gecko)+Chrome/83.0.4103.106+Mobile+Safari/537.36";
        const string RootWeb = "0b8e2d14-5a6c-4f3e-8b7d-2c4e6a8b0d1f";
        const string NewsWeb = "3d9f7b26-1e8a-4c5d-a6b2-7f0e9d3c5b4a";

        private StatServerFixture farm;

        public ImportTests(StatServerFixture farm)
        {
            this.farm = farm;
        }

        static string Value(XElement package, string path)
        {
            return (string)package.XPathSelectElement(path);
        }

        static string RefIndex(XElement package, string path)
        {
            return (string)package.XPathSelectElement(path).Attribute("refIndex");
        }

        static string Web(XElement package)
        {
            return Value(package, string.Format("refList/*[{0}]/id", int.Parse(RefIndex(package, "spContextInfo/web")) + 1));
        }

        [Fact]
        public void ImportDeliversAPackagePerAcceptedRecordWithItsContexts()
        {
            var packages = farm.Import(
                "2026-04-01 09:00:00 192.0.2.1 GET /news/Pages/Welcome.aspx - 80 PELRI\\alice 192.0.2.10 " + Firefox + " http://portal.pelri.test/default.aspx portal.pelri.test 200");

            XElement package = Assert.Single(packages);
            Assert.StartsWith(DateTime.Parse("2026-04-01 09:00:00").ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ss"), Value(package, "timestamp"));
            Assert.Equal(NewsWeb, Web(package));
            Assert.Equal("PELRI\\alice", Value(package, "refList/MLSPUser/loginName"));
            Assert.Equal("Welcome to the news", Value(package, "spContextInfo/pageTitle"));
            Assert.Equal("Welcome to the news", Value(package, "httpContextInfo/pageTitle"));
            Assert.Equal("http://portal.pelri.test/news/Pages/Welcome.aspx", Value(package, "httpContextInfo/url"));
            Assert.Equal("http://portal.pelri.test/default.aspx", Value(package, "httpContextInfo/urlReferrer"));
            Assert.Equal("192.0.2.10", Value(package, "httpContextInfo/userHostAddress"));
            Assert.Equal("true", Value(package, "httpContextInfo/sessionInfo/identityInfo/isAuthenticated"));
            Assert.Equal("Log", Value(package, "source"));
        }

        [Fact]
        public void RejectedRecordsDeliverNothingAndAMalformedLineIsLoggedWithItsDate()
        {
            DateTime started = DateTime.Now.AddSeconds(-2);
            Loger.IsActive = true;
            try
            {
                var packages = farm.Import(
                    "2026-04-02 09:00:00 192.0.2.1 GET /SitePages/Missing.aspx - 80 PELRI\\bob 192.0.2.30 " + Firefox + " - portal.pelri.test 404",
                    "2026-04-02 09:00:01 192.0.2.1 GET /SitePages/Home.aspx - 80 PELRI\\bob 192.0.2.30 " + Firefox + " - portal.pelri.test 304",
                    "2026-04-02 09:00:02 192.0.2.1 GET /_layouts/15/init.js - 80 PELRI\\bob 192.0.2.30 " + Firefox + " - portal.pelri.test 200",
                    "2026-04-02 09:00:03 192.0.2.1 GET /news/ - 80 PELRI\\bob 192.0.2.30 " + Firefox + " - portal.pelri.test 200",
                    "2026-04-02 09:00:04 192.0.2.1 GET /Documents/Plan.docx - 80 PELRI\\bob 192.0.2.30 MS+Search+6.0+Robot - portal.pelri.test 200",
                    "2026-04-02 09:00:05 192.0.2.1 GET /SitePages/Home.aspx DXCache=ASP.x 80 PELRI\\bob 192.0.2.30 " + Firefox + " - portal.pelri.test 200",
                    "2026-04-02 09:00:06 192.0.2.1 GET /SitePages/Home.aspx - 80 PELRI\\bob 192.0.2.30 " + Firefox + " - unknown.pelri.test 200",
                    "2026-04-02 09:00:07 192.0.2.1 GET /SitePages/Home.aspx 80 PELRI\\bob");

                Assert.Empty(packages);
                Loger.Instance.CloseLog();
                Loger.Instance.WriteLine("Log reopened");
                Loger.Instance.CloseLog();
                string text = string.Empty;
                foreach (FileInfo log in new DirectoryInfo(Application.StartupPath).GetFiles("*_import_log.log").Where(f => f.LastWriteTime > started))
                {
                    text += File.ReadAllText(log.FullName);
                    log.Delete();
                }
                Assert.Contains("Log line does not match the #Fields directive. at dates : 2026-04-02 09:00:06", text);
                Assert.Contains("Log reopened", text);
            }
            finally
            {
                Loger.IsActive = false;
            }
        }

        [Fact]
        public void EachDetectorGivesItsEventAndTheWebIsSentOnce()
        {
            var packages = farm.Import(
                "2026-04-03 09:00:00 192.0.2.1 GET /Documents/Plan.docx - 80 PELRI\\bob 192.0.2.30 " + Firefox + " - portal.pelri.test 200",
                "2026-04-03 09:00:01 192.0.2.1 GET /SitePages/Home.aspx - 80 PELRI\\bob 192.0.2.30 " + Firefox + " - portal.pelri.test 200",
                "2026-04-03 09:00:02 192.0.2.1 GET /_layouts/WordViewer.aspx id=/Documents/Plan.docx 80 PELRI\\bob 192.0.2.30 " + Firefox + " - portal.pelri.test 200",
                "2026-04-03 09:00:03 192.0.2.1 GET /_layouts/download.aspx SourceUrl=/Documents/Plan.docx 80 PELRI\\bob 192.0.2.30 " + Firefox + " - portal.pelri.test 200",
                "2026-04-03 09:00:04 192.0.2.1 POST /SitePages/Home.aspx - 80 PELRI\\bob 192.0.2.30 " + Firefox + " - portal.pelri.test 200");

            Assert.Equal(new[] { "VLI Viewed /Documents/Plan.docx", "G Downloaded /SitePages/Home.aspx", "OWA Viewed /Documents/Plan.docx", "GDA Downloaded /Documents/Plan.docx", "" },
                packages.Select(p => string.Join(" ", p.XPathSelectElements("itemEvents/MLItemEvent").Select(e =>
                    Value(e, "detector") + " " + Value(e, "eventType") + " " + Value(e, "listItemServerRelativeUrl")))));
            foreach (XElement package in packages.Take(4))
            {
                Assert.Single(package.XPathSelectElements("refList/MLSPWeb"));
                Assert.Equal(RefIndex(package, "spContextInfo/web"), RefIndex(package, "itemEvents/MLItemEvent/web"));
            }
        }

        [Fact]
        public void ImportingTheSameLogAgainDeliversNothing()
        {
            string[] lines = {
                "2026-04-04 09:00:00 192.0.2.1 GET /SitePages/Home.aspx - 80 PELRI\\bob 192.0.2.30 " + Firefox + " - portal.pelri.test 200",
                "2026-04-04 09:05:00 192.0.2.1 GET /news/Pages/Welcome.aspx - 80 PELRI\\bob 192.0.2.30 " + Firefox + " - portal.pelri.test 200" };

            Assert.Equal(2, farm.Import(lines).Count);
            Assert.Empty(farm.Import(lines));
        }

        [Fact]
        public void VisitorsAndSessionsAreTrackedWithBrowserAndDevice()
        {
            var packages = farm.Import(
                "2026-04-05 09:00:00 192.0.2.1 GET /SitePages/Home.aspx - 80 - 192.0.2.101 " + Android + " - portal.pelri.test 200",
                "2026-04-05 09:10:00 192.0.2.1 GET /news/Pages/Welcome.aspx - 80 - 192.0.2.101 " + Android + " - portal.pelri.test 200",
                "2026-04-05 09:10:00 192.0.2.1 GET /news/Pages/Welcome.aspx - 80 - 192.0.2.102 " + Android + " - portal.pelri.test 200",
                "2026-04-05 09:40:01 192.0.2.1 GET /SitePages/Home.aspx - 80 - 192.0.2.101 " + Android + " - portal.pelri.test 200");

            var sessions = packages.Select(p => p.XPathSelectElement("httpContextInfo/sessionInfo")).ToList();
            Assert.Equal(new[] { "true", "false", "true", "false" }, sessions.Select(s => Value(s, "newUser")));
            Assert.Equal(new[] { "true", "false", "true", "true" }, sessions.Select(s => Value(s, "newSession")));
            Assert.Equal(Value(sessions[0], "userId"), Value(sessions[3], "userId"));
            Assert.NotEqual(Value(sessions[0], "userId"), Value(sessions[2], "userId"));
            Assert.Equal(Value(sessions[0], "sessionId"), Value(sessions[1], "sessionId"));
            Assert.NotEqual(Value(sessions[0], "sessionId"), Value(sessions[3], "sessionId"));
            Assert.Equal(new[] { null, "http://portal.pelri.test/SitePages/Home.aspx", null, null }, packages.Select(p => Value(p, "httpContextInfo/urlReferrer")));
            Assert.Equal("false", Value(sessions[0], "identityInfo/isAuthenticated"));

            XElement context = packages[0].Element("httpContextInfo");
            Assert.Equal("Chrome 83.0.4103.106 Android", string.Join(" ", context.Element("browserInfo").Elements().Select(e => e.Value)));
            Assert.Equal("SM-G973F Android 10", string.Join(" ", context.Element("deviceInfo").Elements().Select(e => e.Value)));
        }

        [Fact]
        public void ARecordWithoutHostTakesTheUrlOfItsPort()
        {
            var packages = farm.Import(
                "#Fields: date time s-ip cs-method cs-uri-stem cs-uri-query s-port cs-username c-ip cs(User-Agent) sc-status",
                "2026-04-08 09:00:00 192.0.2.1 GET /SitePages/Home.aspx - 8080 PELRI\\bob 192.0.2.30 " + Firefox + " 200",
                "2026-04-08 09:00:01 192.0.2.1 GET /SitePages/Home.aspx - 81 PELRI\\bob 192.0.2.30 " + Firefox + " 200");

            XElement package = Assert.Single(packages);
            Assert.Equal("http://portal:8080/SitePages/Home.aspx", Value(package, "httpContextInfo/url"));
            Assert.Equal("1", Value(package, "httpContextInfo/sessionInfo/zone"));
        }

        [Fact]
        public void AStoredHitSkipsItsWebsRecordsOfTheDayUpToItsTime()
        {
            var packages = farm.Import(
                "2026-04-06 10:14:59 192.0.2.1 GET /SitePages/Home.aspx - 80 PELRI\\bob 192.0.2.30 " + Firefox + " - portal.pelri.test 200",
                "2026-04-06 10:15:00 192.0.2.1 GET /SitePages/Home.aspx - 80 PELRI\\bob 192.0.2.30 " + Firefox + " - portal.pelri.test 200",
                "2026-04-06 10:15:01 192.0.2.1 GET /SitePages/Home.aspx - 80 PELRI\\bob 192.0.2.30 " + Firefox + " - portal.pelri.test 200",
                "2026-04-06 10:00:00 192.0.2.1 GET /news/Pages/Welcome.aspx - 80 PELRI\\bob 192.0.2.30 " + Firefox + " - portal.pelri.test 200");

            Assert.Equal(new[] { RootWeb, NewsWeb }, packages.Select(Web));
            Assert.Contains("T10:15:01", Value(packages[0], "timestamp"));
        }

        [Fact]
        public void ClaimsLoginsResolveAndUnknownOnesGoWithoutUser()
        {
            var packages = farm.Import(
                "2026-04-07 09:00:00 192.0.2.1 GET /SitePages/Home.aspx - 80 0#.w|pelri\\alice 192.0.2.10 " + Firefox + " - portal.pelri.test 200",
                "2026-04-07 09:00:01 192.0.2.1 GET /SitePages/Home.aspx - 80 PELRI\\nobody 192.0.2.10 " + Firefox + " - portal.pelri.test 200");

            Assert.Equal("i:0#.w|pelri\\alice", Value(packages[0], "refList/MLSPUser/loginName"));
            Assert.Equal("-1", RefIndex(packages[1], "spContextInfo/currentUser"));
            Assert.Null(Value(packages[1], "refList/MLSPUser"));
        }
    }
}
