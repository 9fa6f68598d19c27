namespace PelriRia.SharePoint.Statistics.Info.MobileDevices
{
    using System.Text.RegularExpressions;

    public class MLDeviceInfo
    {
        public string device;
        public string os;
    }

    /// <summary>
    /// Reads a mobile device and its operating system from the first comment of the user agent,
    /// such as "(Linux; Android 10; SM-G973F)" or "(iPhone; CPU iPhone OS 14_6 like Mac OS X)".
    /// </summary>
    public static class MLDeviceInfoParser
    {
        public static MLDeviceInfo Parse(string userAgent)
        {
            MLDeviceInfo info = new MLDeviceInfo();
            Match os = Regex.Match(userAgent, @"Windows Phone [\d.]+|Android [\d.]+|OS ([\d_]+) like Mac OS X");
            info.os = os.Groups[1].Success ? "iOS " + os.Groups[1].Value.Replace('_', '.') : os.Value;

            // Apple agents name the device first, the others last, before any "Build/" tag.
            string[] parts = Regex.Match(userAgent, @"\(([^)]*)\)").Groups[1].Value.Split(';');
            string first = parts[0].Trim();
            info.device = first.StartsWith("iP") ? first : Regex.Replace(parts[parts.Length - 1], "Build/.*", string.Empty).Trim();
            return info;
        }
    }
}
