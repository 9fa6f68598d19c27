namespace PelriRia.SharePoint.Statistics.Utils
{
    using System.Text.RegularExpressions;

    public class UserAgInfo
    {
        public string browser = string.Empty;
        public string browserVersion = string.Empty;
        public string platform = string.Empty;
        public bool isMobile;
    }

    /// <summary>
    /// Reads the browser and the platform from the common tokens of a user agent. An unknown
    /// agent gives empty values.
    /// </summary>
    public static class UserAgentParser
    {
        /// <summary>
        /// The first match wins: Edge and Opera agents also name Chrome, Chrome agents Safari.
        /// </summary>
        private static string[,] browsers = new string[,] {
            { "Edge", @"Edge?/([\d.]+)" },
            { "Opera", @"(?:OPR|Opera)/([\d.]+)" },
            { "Chrome", @"Chrome/([\d.]+)" },
            { "Firefox", @"Firefox/([\d.]+)" },
            { "Safari", @"Version/([\d.]+).*Safari/" },
            { "IE", @"MSIE ([\d.]+)" },
            { "IE", @"Trident/.*rv:([\d.]+)" }
        };

        /// <summary>
        /// The first match wins: Windows Phone agents also name Android, Apple and Android agents
        /// name Mac OS X and Linux. The first four are mobile.
        /// </summary>
        private static string[] platforms = new string[] { "Windows Phone", "Android", "iPhone", "iPad", "Windows", "Mac OS X", "Linux" };

        public static UserAgInfo GetUserAgentInfo(string userAgent)
        {
            UserAgInfo info = new UserAgInfo();
            for (int i = 0; i < browsers.GetLength(0); i++)
            {
                Match match = Regex.Match(userAgent, browsers[i, 1]);
                if (match.Success)
                {
                    info.browser = browsers[i, 0];
                    info.browserVersion = match.Groups[1].Value;
                    break;
                }
            }
            for (int i = 0; i < platforms.Length; i++)
            {
                if (userAgent.Contains(platforms[i]))
                {
                    info.platform = platforms[i];
                    info.isMobile = i < 4;
                    break;
                }
            }
            return info;
        }
    }
}
