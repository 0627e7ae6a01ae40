using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Sellano.Codec;
using Sellano.vMonitor.VCR;
using Xunit;

namespace Sellano.vMonitor.Tests
{
    /// <summary>
    /// Rules the jobs rest on, that need no host: monitoring history, channel post-processing, codec info, local stores.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void MonitorHistoryKeepsOneEntryPerEndpointAndCountsItsDisconnections()
        {
            var history = new MonitorHistory(DateTime.Now);
            MonitorHistoryEntry entry = history.AddMonitor(101);
            // Adding an id that is already present returns the existing entry rather than a second
            // one.
            Assert.Same(entry, history.AddMonitor(101));
            Assert.Same(entry, history.FindHistory(101));

            history.ConnectionLost(101);
            history.ConnectionLost(101);
            // An id with no entry is ignored: it throws nothing, and 101's count stays 2.
            history.ConnectionLost(999);
            Assert.Equal(2, entry.NumDisconnections);
            // The failure rate must equal the count here, 2, and a new entry must give 0.
            Assert.Equal(2, entry.ConnectionFailureRate());
            Assert.Equal(0, history.AddMonitor(102).ConnectionFailureRate());

            history.RemoveMonitor(101);
            Assert.Null(history.FindHistory(101));
            history.Clear();
            Assert.Null(history.FindHistory(102));
        }

        [Fact]
        public void CallLogHoldsAtMost21CallsAndReplacesARepeatedCallInPlace()
        {
            var entry = new MonitorHistoryEntry(101, DateTime.Now);
            for (int i = 1; i <= 25; i++) entry.SaveCallEntry(new RecentCallEntry { CallId = i, Number = "n" + i });
            // 25 calls in a log of at most 21 drop the oldest four, so the first one left is
            // CallId 25 − 21 + 1 = 5.
            Assert.Equal(21, entry.callLog.Calls.Count);
            Assert.Equal(5, entry.callLog.Calls.First().CallId);

            // A call id that is already logged has its entry replaced where it stands, so the
            // count stays 21 and nothing is evicted.
            entry.SaveCallEntry(new RecentCallEntry { CallId = 10, Number = "again" });
            Assert.Equal("again", entry.callLog.Calls[entry.callLog.FindCallEntryIndex(10)].Number);
            Assert.Equal(21, entry.callLog.Calls.Count);

            entry.ClearCallLog();
            Assert.Empty(entry.callLog.Calls);
        }

        [Fact]
        public void ChannelsGetTheirLossRateResolutionNameAndCodec()
        {
            var monitor = new Monitor(1000, 5000, 5000, "");
            var computed = new Channel { Codec = "H264", PacketsSent = 200, PacketsLost = 10, Resolution = "QCIF" };
            var given = new Channel { Codec = "G722", PacketsSent = 200, PacketsLost = 10, PacketLossRate = 0.5, ResolutionX = "1280", ResolutionY = "720" };
            var off = new Channel();
            // computed: 10 lost of 200 sent gives 10 / 200 = 0.05, and the named size QCIF becomes
            // 176×144. given: its stated rate 0.5 is kept, although its counts would give 0.05,
            // and its width and height are joined with the letter x. off: a channel with nothing
            // set gets codec Off and rate 0.
            monitor.PostProcessChannel(computed);
            monitor.PostProcessChannel(given);
            monitor.PostProcessChannel(off);

            Assert.Equal(0.05, computed.PacketLossRate, 6);
            Assert.Equal("176×144", computed.Resolution);
            Assert.Equal(0.5, given.PacketLossRate);
            Assert.Equal("1280x720", given.Resolution);
            Assert.Equal("Off", off.Codec);
            Assert.Equal(0, off.PacketLossRate);
        }

        [Fact]
        public void CodecInfoTakesTheDriversVariablesWithDefaults()
        {
            var monitor = new Monitor(1000, 5000, 5000, "");
            // Variables missing from the dictionary take defaults: no serial number gives an empty
            // string and no call limit gives 1. sipReg and e164Reg are joined with //, and the
            // string "3" becomes the number 3.
            CodecInfo info = monitor.TransferCodecInfo(new CodecInfo(), new Dictionary<string, object>
            {
                { "Model", "Room Kit" }, { "sipReg", "a@b" }, { "e164Reg", "1234" }, { "ApiVersion", "3" }
            });
            Assert.Equal("Room Kit", info.Model);
            Assert.Equal("", info.SerialNumber);
            Assert.Equal("a@b//1234", info.RegistrationInfo);
            Assert.Equal(1, info.MaxNumCalls);
            Assert.Equal(3, info.ApiVersion);
        }

        [Fact]
        public void SessionStoreGivesLocalIdsSkipsDebugAndTrimsItsLog()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");
            // A new file in the temp folder, deleted after it is read back, so the counts below
            // start from nothing.
            SessionDataStore store = SessionDataStore.Open(file, true);
            var first = new CallEvent();
            store.SaveCallEvent(first);
            store.SaveCallEvent(new CallEvent());
            store.SaveCallEvent(first);
            // Local ids count down from -1. Saving first a second time keeps its id and, as the
            // row count below shows, adds no row, so two distinct events give two rows.
            Assert.Equal(-1, first.id);

            // 121 Info lines plus one Debug line: the Debug line is not stored, and the log is cut
            // to 80 rows.
            store.Log(Enumerable.Range(1, 121).Select(i => new Activity { type = "Info", description = "line " + i })
                .Concat(new[] { new Activity { type = "Debug", description = "debug" } }).ToArray());

            DataSet saved = new DataSet();
            saved.ReadXml(file);
            File.Delete(file);
            Assert.Equal(2, saved.Tables["CallEvent"].Rows.Count);
            Assert.Equal(80, saved.Tables["Log"].Rows.Count);
            Assert.Contains("line 21<", (string)saved.Tables["Log"].Rows[20]["Message"]);
            Assert.Contains("line 63<", (string)saved.Tables["Log"].Rows[21]["Message"]);
        }

        [Fact]
        public void CacheIsReadBackFromItsFileForSevenDays()
        {
            CacheStore cache = LocalStoreManager.Cache;
            cache.Save("test.key", "kept");
            // A new CacheStore reads the value back from the file, so Save must have written it to
            // disk and not just kept it in memory.
            Assert.Equal("kept", new CacheStore().Get("test.key"));

            var data = new DataSet();
            data.ReadXml(cache.FileName);
            // Moving the entry's Time back 7.1 days and writing the file with its schema makes the
            // entry older than seven days, after which a fresh store must return null.
            data.Tables["CacheData"].Select("Key='test.key'")[0]["Time"] = DateTime.Now.AddDays(-7.1);
            data.WriteXml(cache.FileName, XmlWriteMode.WriteSchema);
            Assert.Null(new CacheStore().Get("test.key"));
        }
    }
}
