// Stands in for the maker's Sellano.Common library (the server connection config file, plain XML).
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Xml.Linq;

namespace Sellano.Common
{
    // <R2Config><ServerUrl/><ServerUsername/><ServerPassword/><MacAddress/>[<ProxyHost/><ProxyPort/><ProxyUsername/><ProxyPassword/>]</R2Config>
    public class R2Config
    {
        private readonly string _path;

        public string ServerUrl { get; set; }
        public string ServerUsername { get; set; }
        public string ServerPassword { get; set; }
        public string MacAddress { get; set; }
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }

        public R2Config(string path)
        {
            _path = path;
            if (HasFile())
            {
                var root = XDocument.Load(path).Root;
                string Read(string name) => (string)root.Element(name);
                ServerUrl = Read("ServerUrl");
                ServerUsername = Read("ServerUsername");
                ServerPassword = Read("ServerPassword");
                MacAddress = Read("MacAddress");
                ProxyHost = Read("ProxyHost");
                int.TryParse(Read("ProxyPort"), out var port);
                ProxyPort = port;
                ProxyUsername = Read("ProxyUsername");
                ProxyPassword = Read("ProxyPassword");
            }
            if (string.IsNullOrEmpty(MacAddress)) MacAddress = FindMacAddress();
        }

        public bool HasFile()
        {
            return File.Exists(_path);
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(_path));
            Directory.CreateDirectory(dir);
            var root = new XElement("R2Config",
                new XElement("ServerUrl", ServerUrl ?? ""),
                new XElement("ServerUsername", ServerUsername ?? ""),
                new XElement("ServerPassword", ServerPassword ?? ""),
                new XElement("MacAddress", MacAddress ?? ""));
            if (!string.IsNullOrEmpty(ProxyHost))
            {
                root.Add(new XElement("ProxyHost", ProxyHost), new XElement("ProxyPort", ProxyPort));
                if (!string.IsNullOrEmpty(ProxyUsername))
                    root.Add(new XElement("ProxyUsername", ProxyUsername), new XElement("ProxyPassword", ProxyPassword ?? ""));
            }
            new XDocument(root).Save(_path);
        }

        // Sets the process-wide proxy only when the file names one.
        public void ApplyProxySettings()
        {
            if (string.IsNullOrEmpty(ProxyHost)) return;
            var proxy = ProxyPort > 0 ? new WebProxy(ProxyHost, ProxyPort) : new WebProxy(ProxyHost);
            if (!string.IsNullOrEmpty(ProxyUsername)) proxy.Credentials = new NetworkCredential(ProxyUsername, ProxyPassword);
            WebRequest.DefaultWebProxy = proxy;
        }

        // The MAC of the first network interface that is up (not loopback); any other one when none is up.
        private static string FindMacAddress()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .OrderBy(n => n.OperationalStatus == OperationalStatus.Up ? 0 : 1)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .FirstOrDefault(mac => mac.Length > 0 && mac.Any(c => c != '0'));
            }
            catch (NetworkInformationException)
            {
                return null;
            }
        }
    }
}
