// Stands in for the maker's codec driver library (the D3 driver that talks HTTP/JSON to an endpoint), which can't be had here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Sellano.Codec.D3;
using Sellano.Common;

namespace Sellano.Codec
{
    public interface ICodecDriver : IDisposable
    {
        T GetInterface<T>() where T : class;
        bool HasCapability(Capability capability);
        event EventHandler<NotificationEventArgs> OnNotification;
    }

    public interface ICodecBasicInterface { void Unregister(); }

    public interface ICodecNotificationInterface
    {
        event GenericCallback<List<CallStatsEntry>> OnCallChange;
        event GenericCallback<PresentationStatus> OnPresentationChange;
        event GenericCallback<bool> OnSignInChange;
        event GenericCallback<VideoInfo> OnVideoInfoChange;
        event GenericCallback<bool> OnMicMuteChange;
        void ResetEndpointCallsState();
    }

    public interface ICodecFeedbackInterface { void ForceFeedback(); }

    public interface ICodecDataMonitorInterface
    {
        ICodecDriver Parent { get; }
        CallStatsEntry[] PollCalls();
        void PingCommandChannel();
        void PingFeedbackChannel();
        void Clear(int callId);
        EndpointSnapshotCQR RequestData();
        Call RequestData(int index, int callId);
        bool? IsCallExist(int callId);
        AudioInfo GetAudioInfo();
    }

    public interface ICodecConfigInterface
    {
        ICodecDriver Parent { get; }
        void QueryVideoInfo(GenericCallback<VideoInfo> callback);
        JObject QueryConfiguration(XstCommandChannelProtocol protocol);
        string GetNetworkDuplex(XstCommandChannelProtocol protocol);
    }

    public interface ICodecSnmpDataInterface { object SendSnmpCommand(string command); }

    public interface ICodecTraceroute
    {
        void StartBackgroundTracerouteCollection(string address);
        List<TracerouteHop> GetBackgroundTracerouteData(string address);
    }

    public interface ICodecDetailsInterface
    {
        int? GetRoomAnalyticsPeopleCount(ID3CommandChannel channel);
        bool? GetLocalPresentationState(ID3CommandChannel channel);
        bool? GetPeripheralsTouchPanelState(ID3CommandChannel channel);
    }

    /// <summary>A driver hands out the interfaces it implements; the basic one can be taken away.</summary>
    public abstract class DriverBase
    {
        private volatile bool _basicRemoved;

        public T GetInterface<T>() where T : class
        {
            return typeof(T) == typeof(ICodecBasicInterface) && _basicRemoved ? null : this as T;
        }

        public void RemoveBasicInterface() { _basicRemoved = true; }
    }
}

namespace Sellano.Codec.D3
{
    public interface ID3CommandChannel
    {
        XstCommandChannelProtocol Protocol { get; }
        /// <summary>GET of an endpoint route: its JSON, null when the endpoint does not know it (404); throws when unreachable or refused.</summary>
        JObject Get(string path);
    }

    public class D3CommandChannel : ID3CommandChannel
    {
        private readonly string _baseUrl, _authorization;
        public XstCommandChannelProtocol Protocol { get; }

        public D3CommandChannel(XstCommandChannelProtocol protocol, string address, string userName, string password)
        {
            Protocol = protocol;
            _baseUrl = (protocol == XstCommandChannelProtocol.Https ? "https://" : "http://") + address;
            _authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
        }

        public JObject Get(string path)
        {
            var request = (HttpWebRequest)WebRequest.Create(_baseUrl + path);
            request.Headers[HttpRequestHeader.Authorization] = _authorization;
            request.Timeout = request.ReadWriteTimeout = 5000;
            request.ServicePoint.ConnectionLimit = 8;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return JObject.Parse(reader.ReadToEnd());
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                using (response)
                {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                        return null;
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        throw new UnauthorizedAccessException("Login refused");
                    throw;
                }
            }
        }

        public override string ToString() { return "D3CommandChannel " + _baseUrl; }
    }

    /// <summary>The feedback channel: reads the endpoint's status about once a second and hands it to the driver.</summary>
    public class D3PollingFeedback : IDisposable
    {
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private readonly D3CodecDriver _driver;
        internal readonly ID3CommandChannel Channel;

        internal D3PollingFeedback(D3CodecDriver driver, ID3CommandChannel channel)
        {
            _driver = driver;
            Channel = channel;
            new Thread(Run) { IsBackground = true, Name = ToString() }.Start();
        }

        private void Run()
        {
            while (!_stop.WaitOne(1000))
            {
                JObject status = null;
                Exception error = null;
                try { status = Channel.Get("/api/status"); }
                catch (Exception ex) { error = ex; }
                if (!_stop.WaitOne(0))
                    _driver.OnFeedback(this, status, error);
            }
        }

        public void Dispose() { _stop.Set(); }

        public override string ToString() { return "D3PollingFeedback " + Channel; }
    }

    public class D3CodecDriver : DriverBase, ICodecDriver, ICodecBasicInterface, ICodecNotificationInterface, ICodecFeedbackInterface,
        ICodecDataMonitorInterface, ICodecConfigInterface, ICodecSnmpDataInterface, ICodecTraceroute, ICodecDetailsInterface
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const int CallsState = 0;

        // last status sections raised by the feedback: calls, presentation, mic mute, video, sign-in
        private readonly string[] _raised = new string[5];
        private readonly Dictionary<string, List<TracerouteHop>> _traceroutes = new Dictionary<string, List<TracerouteHop>>();
        private readonly HashSet<string> _tracing = new HashSet<string>();
        private readonly Dictionary<int, string> _callAddresses = new Dictionary<int, string>();
        private D3PollingFeedback _feedback;
        private bool _connectionLost;

        public XstCodec DriverDefinition { get; }
        public CodecInfo CodecInfo { get; }
        public Dictionary<XstCommandChannelProtocol, ID3CommandChannel> commandChannel { get; } = new Dictionary<XstCommandChannelProtocol, ID3CommandChannel>();
        /// <summary>The endpoint's identity variables (ProductId, Model, …, sipReg, MaxNumCalls, ApiVersion), string values.</summary>
        public Dictionary<string, object> Variables { get; private set; }
        public ICodecDriver Parent { get { return this; } }

        public event EventHandler<NotificationEventArgs> OnNotification;
        public event GenericCallback<List<CallStatsEntry>> OnCallChange;
        public event GenericCallback<PresentationStatus> OnPresentationChange;
        public event GenericCallback<bool> OnSignInChange;
        public event GenericCallback<VideoInfo> OnVideoInfoChange;
        public event GenericCallback<bool> OnMicMuteChange;

        public D3CodecDriver(XstCodec driverDefinition, CodecInfo info)
        {
            DriverDefinition = driverDefinition;
            CodecInfo = info;
        }

        private ID3CommandChannel Command { get { return commandChannel[DriverDefinition.GetDefaultConnectionProtocol()]; } }

        /// <summary>Connects a command channel per protocol, reads the variables and starts the feedback.</summary>
        internal void Connect()
        {
            foreach (XstCommandChannelProtocol protocol in DriverDefinition.CommandChannel.Select(c => c.protocol))
            {
                var channel = new D3CommandChannel(protocol, CodecInfo.Address, CodecInfo.UserName, CodecInfo.Password);
                Dictionary<string, object> variables = channel.Get("/api/variables").Properties().ToDictionary(p => p.Name, p => (object)(string)p.Value);
                Variables = Variables ?? variables;
                commandChannel[protocol] = channel;
            }
            if (Variables == null)
                throw new InvalidOperationException("Driver " + DriverDefinition.id + " defines no command channel");
            _feedback = new D3PollingFeedback(this, new D3CommandChannel(DriverDefinition.GetDefaultConnectionProtocol(), CodecInfo.Address, CodecInfo.UserName, CodecInfo.Password));
            logger.Info("Driver {0} connected to {1} ({2})", DriverDefinition.id, CodecInfo.Name, CodecInfo.Address);
        }

        public bool HasCapability(Capability capability) { return DriverDefinition.HasCapability(capability); }

        /// <summary>Drops every listener registered so far.</summary>
        public void Unregister()
        {
            OnCallChange = null;
            OnPresentationChange = null;
            OnSignInChange = null;
            OnVideoInfoChange = null;
            OnMicMuteChange = null;
        }

        #region feedback

        internal void OnFeedback(D3PollingFeedback sender, JObject status, Exception error)
        {
            if (status == null)
            {
                if (_connectionLost) return;
                _connectionLost = true;
                logger.Warn("Feedback lost for {0} ({1}): {2}", CodecInfo.Name, CodecInfo.Address, error?.Message);
                Raise(() => OnNotification?.Invoke(sender, new NotificationEventArgs(error?.Message ?? "No answer", NotificationType.Failure, true)));
                return;
            }
            if (_connectionLost)
            {
                _connectionLost = false;
                ForceFeedback();
                logger.Info("Feedback back for {0} ({1})", CodecInfo.Name, CodecInfo.Address);
                Raise(() => OnNotification?.Invoke(sender, new NotificationEventArgs("Connection established", NotificationType.Success, false)));
            }
            if (Changed(CallsState, status["calls"])) Raise(() => OnCallChange?.Invoke(ToCallStats(status).ToList()));
            if (Changed(1, status["presentation"])) Raise(() => OnPresentationChange?.Invoke(ToPresentation(status)));
            if (Changed(2, status["micMuted"])) Raise(() => OnMicMuteChange?.Invoke((bool)status["micMuted"]));
            if (Changed(3, status["video"])) Raise(() => OnVideoInfoChange?.Invoke(status["video"].ToObject<VideoInfo>()));
            if (Changed(4, status["signedIn"])) Raise(() => OnSignInChange?.Invoke((bool)status["signedIn"]));
        }

        private bool Changed(int section, JToken value)
        {
            string text = value?.ToString(Formatting.None);
            if (text == null || text == _raised[section]) return false;
            _raised[section] = text;
            return true;
        }

        private void Raise(Action raise)
        {
            try { raise(); }
            catch (Exception ex) { logger.Error(ex, "Listener of {0} failed.", CodecInfo.Name); }
        }

        public void ForceFeedback() { Array.Clear(_raised, 0, _raised.Length); }

        public void ResetEndpointCallsState() { _raised[CallsState] = null; }

        #endregion

        #region data from the endpoint

        private static IEnumerable<CallStatsEntry> ToCallStats(JObject status)
        {
            return status["calls"].Select(c => new CallStatsEntry
            {
                CallID = (int)c["id"],
                Status = Enum.TryParse((string)c["status"], true, out eCallStatus s) ? s : eCallStatus.Unknown,
                RemoteNumberStr = (string)c["number"],
                DisplayName = (string)c["name"],
                CallType = (string)c["callType"],
                CallSetupProtocol = (string)c["protocol"],
                CallRate = (int)c["rate"],
                StartTime = (DateTime)c["startTime"],
                Duration = (int)(DateTime.Now - (DateTime)c["startTime"]).TotalSeconds
            });
        }

        private static PresentationStatus ToPresentation(JObject status)
        {
            return Enum.TryParse((string)status["presentation"], true, out PresentationStatus p) ? p : PresentationStatus.Unknown;
        }

        private Call ToCall(JToken c)
        {
            string status = (string)c["status"];
            lock (_callAddresses)
                _callAddresses[(int)c["id"]] = TracerouteKey((string)c["number"]);
            return new Call
            {
                id = (string)c["id"],
                name = (string)c["name"],
                RemoteAddress = (string)c["number"],
                CallType = (string)c["callType"],
                Protocol = (string)c["protocol"],
                Bitrate = (int)c["rate"],
                StartTime = (DateTime)c["startTime"],
                CallStatus = status == eCallStatus.InCall.ToString() ? CallStatus.CALL_STATUS_CONNECTED : CallStatus.CALL_STATUS_INITIALIZING,
                RxAudio = c["rxAudio"]?.ToObject<Channel>(),
                RxVideo = c["rxVideo"]?.ToObject<Channel>(),
                RxPresentation = c["rxPresentation"]?.ToObject<Channel>(),
                TxAudio = c["txAudio"]?.ToObject<Channel>(),
                TxVideo = c["txVideo"]?.ToObject<Channel>(),
                TxPresentation = c["txPresentation"]?.ToObject<Channel>()
            };
        }

        /// <summary>f's answer, or default when the endpoint can't be read (the callers run on the monitor's thread).</summary>
        private T Try<T>(Func<T> f)
        {
            try { return f(); }
            catch (Exception ex)
            {
                logger.Warn("Request to {0} ({1}) failed: {2}", CodecInfo.Name, CodecInfo.Address, ex.Message);
                return default(T);
            }
        }

        public CallStatsEntry[] PollCalls() { return ToCallStats(Command.Get("/api/status")).ToArray(); }

        public void PingCommandChannel() { Command.Get("/api/status"); }

        public void PingFeedbackChannel() { _feedback.Channel.Get("/api/status"); }

        /// <summary>Drops what is kept for the call (-1: for all calls): its traceroute collection.</summary>
        public void Clear(int callId)
        {
            lock (_callAddresses)
                lock (_traceroutes)
                {
                    foreach (int id in _callAddresses.Keys.Where(id => callId == -1 || id == callId).ToList())
                    {
                        _traceroutes.Remove(_callAddresses[id]);
                        _callAddresses.Remove(id);
                    }
                }
        }

        public EndpointSnapshotCQR RequestData()
        {
            return Try(() =>
            {
                var snapshot = new EndpointSnapshotCQR { calls = Command.Get("/api/calls")["calls"].Select(ToCall).ToList() };
                snapshot.numCalls = snapshot.calls.Count;
                return snapshot;
            });
        }

        public Call RequestData(int index, int callId)
        {
            return Try(() =>
            {
                JObject c = Command.Get("/api/calls/" + callId);
                return c == null ? new Call { id = callId.ToString(), CallStatus = CallStatus.CALL_STATUS_NOT_FOUND } : ToCall(c);
            });
        }

        public bool? IsCallExist(int callId) { return Try<bool?>(() => Command.Get("/api/calls/" + callId) != null); }

        public AudioInfo GetAudioInfo()
        {
            return Try(() =>
            {
                JObject status = Command.Get("/api/status");
                AudioInfo audio = status["audio"]?.ToObject<AudioInfo>() ?? new AudioInfo();
                audio.MicrophoneMuteStatus = (bool)status["micMuted"];
                return audio;
            });
        }

        public void QueryVideoInfo(GenericCallback<VideoInfo> callback) { callback(Command.Get("/api/status")["video"]?.ToObject<VideoInfo>()); }

        public JObject QueryConfiguration(XstCommandChannelProtocol protocol)
        {
            return commandChannel.TryGetValue(protocol, out ID3CommandChannel channel) ? channel.Get("/api/config") : null;
        }

        public string GetNetworkDuplex(XstCommandChannelProtocol protocol)
        {
            return commandChannel.TryGetValue(protocol, out ID3CommandChannel channel) ? Try(() => (string)channel.Get("/api/status")["duplex"]) : null;
        }

        /// <summary>"SnmpSysUpTime" → { DeviceStatus } (empty when the endpoint can't be read).</summary>
        public object SendSnmpCommand(string command)
        {
            if (command != "SnmpSysUpTime")
                throw new NotSupportedException("SNMP command " + command);
            TimeSpan? upTime = Try<TimeSpan?>(() => TimeSpan.FromSeconds((double)Command.Get("/api/status")["upTime"]));
            return upTime == null ? new object[0] : new object[] { new DeviceStatus { SysUpTime = string.Format("{0} days, {1:hh\\:mm\\:ss}", upTime.Value.Days, upTime.Value) } };
        }

        private static string TracerouteKey(string address) { return (address ?? "").ToLower().Trim(); }

        /// <summary>Starts measuring (unless running) the one hop to the address: the round trip of an endpoint request.</summary>
        public void StartBackgroundTracerouteCollection(string address)
        {
            string key = TracerouteKey(address);
            lock (_traceroutes)
                if (!_tracing.Add(key)) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Stopwatch watch = Stopwatch.StartNew();
                    Command.Get("/api/status");
                    var hops = new List<TracerouteHop> { new TracerouteHop { Hop = 1, Address = address, RoundTripMs = watch.ElapsedMilliseconds } };
                    lock (_traceroutes) _traceroutes[key] = hops;
                }
                catch (Exception ex) { logger.Debug("Traceroute to {0} failed: {1}", address, ex.Message); }
                finally { lock (_traceroutes) _tracing.Remove(key); }
            });
        }

        public List<TracerouteHop> GetBackgroundTracerouteData(string address)
        {
            lock (_traceroutes)
                return _traceroutes.TryGetValue(TracerouteKey(address), out List<TracerouteHop> hops) ? hops : null;
        }

        public int? GetRoomAnalyticsPeopleCount(ID3CommandChannel channel) { return Try(() => (int?)channel.Get("/api/status")["peopleCount"]); }

        public bool? GetLocalPresentationState(ID3CommandChannel channel)
        {
            return Try<bool?>(() => ToPresentation(channel.Get("/api/status")) == PresentationStatus.Sending);
        }

        public bool? GetPeripheralsTouchPanelState(ID3CommandChannel channel) { return Try(() => (bool?)channel.Get("/api/status")["touchPanel"]); }

        #endregion

        public void Dispose()
        {
            _feedback?.Dispose();
            _feedback = null;
        }
    }
}
