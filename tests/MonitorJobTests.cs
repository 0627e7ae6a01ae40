using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using NLog;
using Sellano.Codec;
using Sellano.Common;
using Xunit;

namespace Sellano.vMonitor.Tests
{
    /// <summary>
    /// The monitor's jobs, run as MainJob and MonitorManager join the parts, against the stand-ins.
    /// </summary>
    public class MonitorJobTests : HostTest
    {
        [Fact]
        public void MonitorServiceReportsUntilStoppedThenLogsOut()
        {
            var job = new MainJob();
            // Start is expected to block until Stop, so it runs on its own thread, and the Join
            // further down checks that it returns within 30 s.
            var thread = new Thread(job.Start);
            thread.Start();

            WaitFor(() => LastReport("key", 101));
            WaitFor(() => LastReport("avs", 102));
            WaitFor(() => Activities().Any(a => (string)a["type"] == "CFG.JSON" && (string)a["endpointId"] == "101"));
            // All three reports have arrived, yet no logout may be recorded: the session must stay
            // open while the job runs.
            Assert.Empty(Received()["logouts"]);

            job.Stop();
            Assert.True(thread.Join(30000));
            // Stop must log out exactly once, and Single fails on no logout as well as on two.
            Assert.Single(Received()["logouts"]);
        }

        [Fact]
        public void StopWhileStartingEndsTheJob()
        {
            // only failing loads: a driver loaded after the stop would go on polling in the later tests
            Admin("monitored?id=101&on=false");
            Admin("monitored?id=102&on=false");
            var job = new MainJob();
            // As a background thread, it cannot keep the test process alive if the job never ends
            // and Join times out.
            var thread = new Thread(job.Start) { IsBackground = true };
            lock (MonitorManager.Instance._monitors) // holds Init before its first monitor
            {
                thread.Start();
                // The login shows the job has reached the server while the lock still holds it
                // back, so Stop arrives in the middle of start-up; leaving the lock then lets Init
                // go on and meet the stop.
                WaitFor(() => Received()["logins"].Any());
                job.Stop();
            }
            // Join returns false if the job is still running after 30 s, which fails the test.
            Assert.True(thread.Join(30000));
        }

        [Fact]
        public void DialledCallIsReportedWithItsChannelsAndHangUpEndsIt()
        {
            StartMonitors();
            WaitForState(101, MonitorState.Monitoring);

            Operate(101, "dial?number=sip:bob@example.com&name=Bob&loss=2");
            // Requiring TxAudio packets sent, not just one listed call, skips reports taken before
            // the call's counters began.
            JObject report = WaitFor(() => Reports("key").LastOrDefault(e => (long)e["id"] == 101 && (int)e["numCalls"] == 1
                && (long)e["calls"][0]["TxAudio"]["PacketsSent"] > 0));
            Assert.Equal("InCall", (string)report["status"]);
            JToken call = report["calls"].Single();
            Assert.Equal("sip:bob@example.com", (string)call["RemoteAddress"]);
            Assert.Equal(0.02, (double)call["TxAudio"]["PacketLossRate"], 3);
            // The expected text uses the multiplication sign ×, not the letter x, and is compared
            // exactly.
            Assert.Equal("704×576", (string)call["RxVideo"]["Resolution"]);
            // Off is the codec that PostProcessChannel gives a channel with no codec, as RuleTests
            // checks.
            Assert.Equal("Off", (string)call["TxPresentation"]["Codec"]);

            Operate(101, "hangup");
            // Both reads of the last key report in each probe must show no call and the endpoint
            // back to LoadedAndIdle before the wait ends.
            WaitFor(() => (int)LastReport("key", 101)["numCalls"] == 0 && (string)LastReport("key", 101)["status"] == "LoadedAndIdle");
        }

        [Fact]
        public void CallDataIsReportedAgainAfterAReportFailed()
        {
            // This Monitor is built directly, outside MonitorManager, so the handler below is its
            // only subscriber.
            var monitor = new Monitor(1000, 5000, 5000, Drivers);
            int reports = 0;
            // The handler treats each delivery as a dictionary keyed by endpoint id, counts those
            // whose entry for 101 is call data (EndpointSnapshotCQR), and throws on the first, as
            // a failed report would.
            monitor.OnMonitorData += data =>
            {
                if (((Dictionary<long, object>)data)[101] is EndpointSnapshotCQR && Interlocked.Increment(ref reports) == 1)
                    throw new InvalidOperationException("report failed");
            };
            monitor.LoadDriverAsync(101, new CodecInfo { Name = "Board Room", Address = "127.0.0.1:18101", UserName = "admin", Password = "secret", driverID = "RoomKit" });
            // WaitFor ends on the first probe result that is not default, so for a bool it waits
            // until the result is true.
            WaitFor(() => reports == 1);

            monitor.StopMonitoring(false);
            // Stopping must deliver the call data again: the failed first delivery plus one more
            // at the stop make 2.
            Assert.Equal(2, reports);
            monitor.Dispose();
        }

        [Fact]
        public void CallStartTimeKeptInHistoryIsGivenToTheEndpointsNextMonitor()
        {
            MonitorManager manager = StartMonitors();
            WaitForState(101, MonitorState.Monitoring);
            Operate(101, "dial?number=sip:bob@example.com&name=Bob&loss=0");
            // The entry is changed in place because this history object is what the next monitor
            // of 101 is expected to read.
            var entry = WaitFor(() => manager._history.FindHistory(101).callLog.Calls.FirstOrDefault());
            // A fixed time that no live call would have, so finding it on the new monitor shows
            // that it came from the history and not from the endpoint.
            var kept = new DateTime(2026, 1, 2, 3, 4, 5);
            entry.StartTime = kept;

            // a changed definition of Board Room's driver replaces its monitor
            Admin("setting?key=vcr.codec.factory.xml&value=" + Uri.EscapeDataString(Drivers.Replace("\"CollectSparkStatus\"", "\"CollectSparkStatus\" enabled=\"false\"")));
            // The old monitor is taken before CheckConfig so that NotSame can show it was
            // replaced; the call dialled above is still up.
            Monitor old = MonitorOf(101);
            manager.CheckConfig();
            Assert.NotSame(old, MonitorOf(101));

            WaitFor(() => MonitorOf(101)._callStatusInfo.FirstOrDefault());
            // Single also requires that the new monitor knows exactly one call, not a second copy
            // of it.
            Assert.Equal(kept, MonitorOf(101)._callStatusInfo.Single().StartTime);
        }

        [Fact]
        public void AvsConfigAndActivityReportsFollowTheEndpoint()
        {
            StartMonitors();
            JObject avs = WaitFor(() => LastReport("avs", 101));
            Assert.Equal("Camera 1", (string)avs["videoStatus"]["MainSource"]);
            Assert.NotNull(avs["audioStatus"]);
            Assert.Equal("Full", (string)avs["duplexConfiguration"]);
            Assert.False(string.IsNullOrEmpty((string)avs["sysUpTime"]));

            JObject cfg = WaitFor(() => LastReport("cfg", 101));
            Assert.Equal("https://localhost/Orion/Interfaces/InterfaceDetails.aspx?NetObject=I:11", (string)cfg["config"]["solarwindsLink"]);
            // WaitFor returns as soon as an nca report of 102 exists, and its headCount must then
            // be 8.
            Assert.Equal(8, (int)WaitFor(() => LastReport("nca", 102))["headCount"]);

            WaitForState(101, MonitorState.Monitoring);
            Operate(101, "mute?on=true");
            // The bool? cast gives null, not an exception, for a report without
            // MicrophoneMuteStatus, so the wait goes on until a report shows the microphone muted.
            WaitFor(() => Reports("avs").Any(e => (long)e["id"] == 101 && (bool?)e["audioStatus"]["MicrophoneMuteStatus"] == true));
        }

        [Fact]
        public void LostEndpointIsCountedAndMonitoredAgainWhenBack()
        {
            MonitorManager manager = StartMonitors();
            WaitForState(102, MonitorState.Monitoring);

            Operate(102, "offline");
            WaitForState(102, MonitorState.ConnectionLost);
            Assert.Equal(1, manager._history.FindHistory(102).NumDisconnections);

            Operate(102, "online");
            WaitForState(102, MonitorState.Monitoring);
            Assert.Equal("LoadedAndIdle", MonitorOf(102).endpointStatus.ToString());
        }

        [Fact]
        public void FailedMonitorThreadIsReportedAsALostConnection()
        {
            MonitorManager manager = StartMonitors();
            WaitForState(101, MonitorState.Monitoring);
            Monitor monitor = MonitorOf(101);
            // The handler is added only after 101 is monitoring and throws only for the NCA report
            // object, compared by reference, so the failure hits the running monitor's thread and
            // not its load.
            monitor.OnMonitorData += data => { if (data == monitor._ncaReport) throw new InvalidOperationException("report failed"); };

            // The failure must count as one disconnection in the history and leave the monitor in
            // ConnectionLost.
            WaitFor(() => manager._history.FindHistory(101).NumDisconnections == 1);
            Assert.Equal(MonitorState.ConnectionLost, monitor.monitorState);
        }

        [Fact]
        public void FailedLoadsAreReportedWithTheReasonAndLoadedAgainAtTheConfigCheck()
        {
            MonitorManager manager = StartMonitors();
            WaitForState(103, MonitorState.LoadFailure);
            WaitForState(104, MonitorState.LoadFailure);
            // 103 and 104 must fail at load for different reasons, and each key report must carry
            // its own reason.
            Assert.Equal("Login refused", (string)WaitFor(() => LastReport("key", 103))["reason"]);
            Assert.Equal("No Credentials", (string)WaitFor(() => LastReport("key", 104))["reason"]);

            manager.CheckConfig();
            // The config check must retry the failed loads, which shows up as an activity that
            // starts with Reloading monitor for and the endpoint's name.
            WaitFor(() => Activities().Any(a => ((string)a["description"]).StartsWith("Reloading monitor for Lobby")));
        }

        [Fact]
        public void ServerChangesReplaceAddAndRemoveMonitors()
        {
            MonitorManager manager = StartMonitors();
            WaitForState(101, MonitorState.Monitoring);
            WaitForState(102, MonitorState.Monitoring);
            Monitor boardRoom = MonitorOf(101), trainingRoom = MonitorOf(102);

            // Disabling XstCallTraceroute must change only the driver used by 102, so 101 keeps
            // the very same monitor object while 102's is rebuilt.
            Admin("setting?key=vcr.codec.factory.xml&value=" + Uri.EscapeDataString(Drivers.Replace("\"XstCallTraceroute\"", "\"XstCallTraceroute\" enabled=\"false\"")));
            Admin("monitored?id=105&on=true");
            Admin("monitored?id=104&on=false");
            // One CheckConfig picks up all three server changes; the asserts right after it do not
            // wait, so it must apply them before it returns, while 105's monitoring may start
            // later.
            manager.CheckConfig();

            Assert.Same(boardRoom, MonitorOf(101));
            Assert.NotSame(trainingRoom, MonitorOf(102));
            Assert.NotNull(MonitorOf(105));
            Assert.Null(MonitorOf(104));
            // A removed endpoint loses its history entry as well, unlike a replaced monitor, whose
            // history is kept, as the call start time test shows.
            Assert.Null(manager._history.FindHistory(104));
            WaitForState(105, MonitorState.Monitoring);
        }

        [Fact]
        public void LoadedEndpointsModelAndSerialReachTheServer()
        {
            StartMonitors();
            JToken update = WaitFor(() => Received()["endpointUpdates"].FirstOrDefault(u => (string)u["id"] == "101"));
            // miscData is a JSON string compared as text, so key order and spacing matter.
            Assert.Equal("{\"model\":\"Room Kit\",\"serialNumber\":\"FOC2101A101\"}", (string)update["miscData"]);
        }

        [Fact]
        public void ServerGetsLogLinesAtItsLevelAndTracesOfSelectedEndpoints()
        {
            // Selective tracing names 101, so its Trace line reaches the server, while 102 gets
            // only lines at the server's level: Warn passes and Debug does not.
            Admin("setting?key=vcr.selective.tracing&value=101");
            ServiceWrapper.Instance.Login();
            Logger logger = LogManager.GetLogger("Test");

            // The context set before each line is the endpointId that the server records for it;
            // resetting it to null keeps it off later lines.
            ServerLoggingTarget.CurrentContext = 101L;
            logger.Trace("traced 101");
            ServerLoggingTarget.CurrentContext = 102L;
            logger.Debug("debug 102");
            logger.Warn("warn 102");
            ServerLoggingTarget.CurrentContext = null;

            JObject warn = (JObject)WaitFor(() => Activities().FirstOrDefault(a => (string)a["description"] == "warn 102"));
            Assert.Equal("Warn", (string)warn["type"]);
            Assert.Equal("102", (string)warn["endpointId"]);
            Assert.Equal("101", (string)Activities().Single(a => (string)a["description"] == "traced 101")["endpointId"]);
            Assert.DoesNotContain(Activities(), a => (string)a["description"] == "debug 102");
        }

        [Fact]
        public void LapsedSessionLogsInAgainAndTheCallGoesThrough()
        {
            ServiceWrapper.Instance.Login();
            int logins = Received()["logins"].Count();
            // expire ends the session on the control server, so the next call meets a lapsed
            // login.
            Admin("expire");

            ServiceWrapper.Instance.Log(new[] { new VCR.Activity { type = "Info", description = "after expiry" } });

            // There is no wait here: Log must log in again and deliver the line before it returns,
            // with exactly one extra login.
            Assert.Contains(Activities(), a => (string)a["description"] == "after expiry");
            Assert.Equal(logins + 1, Received()["logins"].Count());
        }
    }
}
