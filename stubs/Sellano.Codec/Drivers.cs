// Stands in for the maker's codec driver library (driver definitions and the driver factory), which can't be had here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using NLog;
using Sellano.Codec.D3;

namespace Sellano.Codec
{
    public enum XstCommandChannelProtocol { Http, Https }

    public enum Capability { XstMonitorCall, XstCommandMonitorPoll, XstCallTraceroute, XstStatusRoomAnalyticsPeopleCount, CollectSparkStatus, QueryAudioStatus }

    public class XstCommandChannel
    {
        public XstCommandChannelProtocol protocol;
    }

    public interface IXstCodec
    {
        List<XstCommandChannel> CommandChannel { get; }
        XstCommandChannelProtocol GetDefaultConnectionProtocol();
        string CreateHashCode();
    }

    /// <summary>
    /// One driver of the definition XML: <c>&lt;driver id baseId&gt;&lt;commandChannel protocol/&gt;&lt;capability name enabled/&gt;&lt;/driver&gt;</c>.
    /// </summary>
    public class XstCodec : IXstCodec
    {
        public string id;
        public string baseId;
        public List<XstCommandChannel> CommandChannel { get; private set; } = new List<XstCommandChannel>();
        public Dictionary<string, bool> Capabilities { get; private set; } = new Dictionary<string, bool>();

        internal static XstCodec Parse(XElement e)
        {
            var codec = new XstCodec { id = (string)e.Attribute("id"), baseId = (string)e.Attribute("baseId") };
            foreach (XElement ch in e.Elements("commandChannel"))
                codec.CommandChannel.Add(new XstCommandChannel { protocol = (XstCommandChannelProtocol)Enum.Parse(typeof(XstCommandChannelProtocol), (string)ch.Attribute("protocol"), true) });
            foreach (XElement cap in e.Elements("capability"))
                codec.Capabilities[(string)cap.Attribute("name")] = (bool?)cap.Attribute("enabled") ?? true;
            return codec;
        }

        public XstCodec Clone()
        {
            return new XstCodec
            {
                id = id,
                baseId = baseId,
                CommandChannel = CommandChannel.Select(c => new XstCommandChannel { protocol = c.protocol }).ToList(),
                Capabilities = new Dictionary<string, bool>(Capabilities)
            };
        }

        /// <summary>This definition with the child's channels and capabilities added to it or overriding its own.</summary>
        public XstCodec MergeDriver(XstCodec child)
        {
            XstCodec merged = Clone();
            merged.id = child.id;
            merged.baseId = child.baseId;
            foreach (XstCommandChannel ch in child.CommandChannel)
            {
                merged.CommandChannel.RemoveAll(c => c.protocol == ch.protocol);
                merged.CommandChannel.Add(new XstCommandChannel { protocol = ch.protocol });
            }
            foreach (KeyValuePair<string, bool> cap in child.Capabilities)
                merged.Capabilities[cap.Key] = cap.Value;
            return merged;
        }

        public bool HasCapability(Capability capability)
        {
            return Capabilities.TryGetValue(capability.ToString(), out bool on) && on;
        }

        public XstCommandChannelProtocol GetDefaultConnectionProtocol()
        {
            return CommandChannel.Count > 0 ? CommandChannel[0].protocol : XstCommandChannelProtocol.Http;
        }

        /// <summary>SHA1 (hex) of the definition's canonical text.</summary>
        public string CreateHashCode()
        {
            string text = string.Join("|", id, baseId, string.Join(",", CommandChannel.Select(c => c.protocol)),
                string.Join(",", Capabilities.OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => c.Key + "=" + c.Value)));
            using (SHA1 sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }
    }

    /// <summary>The process-wide set of driver definitions.</summary>
    public class DriverFactory
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public static DriverFactory Instance { get; } = new DriverFactory();

        private volatile Dictionary<string, XstCodec> _drivers = new Dictionary<string, XstCodec>();

        internal void SetDefinition(string definitionXml)
        {
            var drivers = new Dictionary<string, XstCodec>();
            try
            {
                if (!string.IsNullOrWhiteSpace(definitionXml))
                    foreach (XElement e in XDocument.Parse(definitionXml).Root.Elements("driver"))
                        drivers[(string)e.Attribute("id")] = XstCodec.Parse(e);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Driver definition is not valid; no drivers defined.");
            }
            _drivers = drivers;
        }

        /// <summary>The driver whose id is driverId, else the one whose id is codecId, else null.</summary>
        public XstCodec FindDriver(string codecId, string driverId)
        {
            Dictionary<string, XstCodec> drivers = _drivers;
            return drivers.TryGetValue(driverId ?? "", out XstCodec d) || drivers.TryGetValue(codecId ?? "", out d) ? d : null;
        }

        /// <summary>The driver merged over its baseId chain (ancestor first), as Monitor.CheckForDriverUpdate merges it.</summary>
        internal XstCodec Resolve(string driverId)
        {
            var chain = new List<XstCodec>();
            for (XstCodec d = FindDriver(null, driverId); d != null && !chain.Contains(d); d = string.IsNullOrEmpty(d.baseId) ? null : FindDriver(null, d.baseId))
                chain.Insert(0, d);
            if (chain.Count == 0)
                throw new ArgumentException("Driver '" + driverId + "' is not defined");
            XstCodec merged = chain[0].Clone();
            foreach (XstCodec child in chain.Skip(1))
                merged = merged.MergeDriver(child);
            return merged;
        }
    }

    public class CodecDriverManager : IDisposable
    {
        private readonly List<D3CodecDriver> _drivers = new List<D3CodecDriver>();

        public CodecDriverManager(string definitionXml)
        {
            SetDriverFactoryDefinition(definitionXml);
        }

        public void SetDriverFactoryDefinition(string definitionXml)
        {
            DriverFactory.Instance.SetDefinition(definitionXml);
        }

        /// <summary>Connects a driver to the endpoint; throws with the reason as inner exception when it can't.</summary>
        public ICodecDriver LoadAndInitDriver(CodecInfo info)
        {
            D3CodecDriver driver = null;
            try
            {
                driver = new D3CodecDriver(DriverFactory.Instance.Resolve(info.driverID), info);
                driver.Connect();
            }
            catch (Exception ex)
            {
                driver?.Dispose();
                throw new Exception(string.Format("Unable to load driver {0} for {1} ({2})", info.driverID, info.Name, info.Address), ex);
            }
            lock (_drivers)
                _drivers.Add(driver);
            return driver;
        }

        public void Dispose()
        {
            lock (_drivers)
            {
                _drivers.ForEach(d => d.Dispose());
                _drivers.Clear();
            }
        }
    }
}
