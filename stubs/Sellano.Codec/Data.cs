// Stands in for the maker's codec driver library (its data and report types), which can't be had here.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Sellano.Codec
{
    public class CodecInfo
    {
        public string Name, UserName, Password, driverID;
        /// <summary>host:port of the endpoint, e.g. "127.0.0.1:18101".</summary>
        public string Address;
        public string ProductId, Model, FirmwareVersion, SystemId, SerialNumber, CodecType, CodecSubType, RegistrationInfo;
        public int MaxNumCalls, ApiVersion;
    }

    public enum eCallStatus { Unknown, Dialling, Alerting, Incoming, InCall, Disconnecting }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum CallStatus { INITIALIZED, CALL_STATUS_INITIALIZING, CALL_STATUS_CONNECTED, CALL_STATUS_NOT_FOUND }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum PresentationStatus { Unknown, Off, Sending, Receiving }

    public enum NotificationType { Success, Failure }

    public class NotificationEventArgs : EventArgs
    {
        private readonly NotificationType _type;
        public string Message { get; }
        public bool IsError { get; }

        public NotificationEventArgs(string message, NotificationType type, bool isError)
        {
            Message = message;
            _type = type;
            IsError = isError;
        }

        public NotificationType GetNotificationType() { return _type; }
    }

    public class CallStatsEntry
    {
        public int CallID;
        public eCallStatus Status;
        public string RemoteNumberStr, DisplayName, CallType, CallSetupProtocol;
        public int CallRate;
        public DateTime StartTime;
        /// <summary>Seconds.</summary>
        public int Duration;
    }

    public class Channel
    {
        public string Codec { get; set; }
        public string Resolution { get; set; }
        public string ResolutionX { get; set; }
        public string ResolutionY { get; set; }
        public long PacketsSent { get; set; }
        public long PacketsLost { get; set; }
        public double PacketLossRate { get; set; }

        public void UpdatePacketLoss()
        {
            if (PacketsSent > 0)
                PacketLossRate = (double)PacketsLost / PacketsSent;
        }
    }

    public class TracerouteHop
    {
        public int Hop;
        public string Address;
        public long RoundTripMs;
    }

    public class Call
    {
        public string id, name, RemoteAddress, CallType, Presentation, Protocol;
        public int Bitrate;
        public DateTime StartTime;
        public CallStatus CallStatus;
        public List<TracerouteHop> Traceroute;
        public Channel RxAudio, RxVideo, RxPresentation, TxAudio, TxVideo, TxPresentation;
    }

    public class VideoInfo
    {
        public string MainSource { get; set; }
        public string PresentationSource { get; set; }
        public string OutputResolution { get; set; }
    }

    public class AudioInfo
    {
        public int Volume { get; set; }
        public int Microphones { get; set; }
        public bool MicrophoneMuteStatus { get; set; }
    }

    public class DeviceStatus
    {
        public string SysUpTime;
    }

    public class RecentCallEntry
    {
        public int CallId;
        public string DisplayName, Number;
        public int Duration;
        public DateTime StartTime;

        public string ToPrintString()
        {
            return string.Format("{0}: {1} ({2}) started {3:s}, {4} s", CallId, DisplayName, Number, StartTime, Duration);
        }
    }

    public class CallLog
    {
        public List<RecentCallEntry> Calls = new List<RecentCallEntry>();

        public RecentCallEntry FindCallEntry(int callId) { return Calls.Find(c => c.CallId == callId); }

        public int FindCallEntryIndex(int callId) { return Calls.FindIndex(c => c.CallId == callId); }
    }

    public class EndpointSnapshotCQR
    {
        public long id;
        public string status, reason;
        public int numCalls;
        public List<Call> calls = new List<Call>();

        public EndpointSnapshotCQR() { }

        public EndpointSnapshotCQR(long id, string status, string reason)
        {
            this.id = id;
            this.status = status;
            this.reason = reason;
        }
    }

    public class EndpointSnapshotAVS
    {
        public long id;
        public string status, reason;
        public VideoInfo videoStatus;
        public AudioInfo audioStatus;
        public string sysUpTime, duplexConfiguration;

        public EndpointSnapshotAVS(long id, string status, string reason)
        {
            this.id = id;
            this.status = status;
            this.reason = reason;
        }
    }

    public class EndpointSnapshotConfig
    {
        public long id;
        public string status;
        public JObject config;
    }

    /// <summary>Activity outside calls; HasUpdates tells whether any value was found.</summary>
    public class EndpointNonCallActivity
    {
        private int? _headCount;
        private bool? _presenting, _touchPanelOn;
        public long id;

        public EndpointNonCallActivity(long id) { this.id = id; }

        public int? headCount { get { return _headCount; } set { _headCount = value; HasUpdates |= value != null; } }
        public bool? presenting { get { return _presenting; } set { _presenting = value; HasUpdates |= value != null; } }
        public bool? touchPanelOn { get { return _touchPanelOn; } set { _touchPanelOn = value; HasUpdates |= value != null; } }

        [JsonIgnore]
        public bool HasUpdates { get; private set; }
    }
}
