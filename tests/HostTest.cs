using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using Sellano.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sellano.vMonitor.Tests
{
    /// <summary>
    /// Runs each test against a fresh StandIns program (control server, SolarWinds, endpoints), with the monitor's
    /// config file pointing at it.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected const string ControlUrl = "http://127.0.0.1:18080";
        private static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        private readonly Process _standIns;
        private MonitorManager _manager;

        /// <summary>The stand-ins' driver definitions (vcr.codec.factory.xml).</summary>
        protected static readonly string Drivers = File.ReadAllText(Path.Combine(Root, "stubs/StandIns/drivers.xml"));

        static HostTest()
        {
            var config = new R2Config(AppConstant.ConfigFilename)
            {
                ServerUrl = ControlUrl,
                ServerUsername = "monitor",
                ServerPassword = "monitor123"
            };
            config.Save();
        }

        protected HostTest()
        {
            SellanoApplication.OnAppStart();
            _standIns = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(Root, "stubs/StandIns/bin/Debug/net10.0/StandIns.dll"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            _standIns.OutputDataReceived += (sender, e) => { };
            _standIns.BeginOutputReadLine();
            WaitFor(() => Try(Received));
        }

        public void Dispose()
        {
            if (_manager != null)
            {
                _manager.Dispose();
                // A monitor's start goes on for 2 s after it began and may log then. This test's stand-in takes that,
                // so the server log sink does not log in again while the next test logs in.
                Thread.Sleep(2500);
            }
            AsyncLogger.Instance.Flush();
            _standIns.Kill();
            _standIns.WaitForExit();
            // the next test's stand-in is a new server: drop the kept-alive HTTPS connections to this one
            ServicePointManager.FindServicePoint(new Uri("https://localhost:17778")).CloseConnectionGroup("");
        }

        private static string FindRoot(string dir)
        {
            return Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        /// <summary>MonitorManager.Init as MainJob runs it; disposed after the test.</summary>
        protected MonitorManager StartMonitors()
        {
            _manager = MonitorManager.Instance;
            _manager.Init();
            return _manager;
        }

        internal Monitor MonitorOf(long id)
        {
            Monitor monitor;
            lock (_manager._monitors) return _manager._monitors.TryGetValue(id, out monitor) ? monitor : null;
        }

        protected void WaitForState(long id, MonitorState state)
        {
            WaitFor(() => MonitorOf(id) != null && MonitorOf(id).monitorState == state);
        }

        protected static JObject Received()
        {
            using (var client = new WebClient()) return JObject.Parse(client.DownloadString(ControlUrl + "/admin/received"));
        }

        protected static IEnumerable<JObject> Activities()
        {
            return Received()["activities"].Cast<JObject>();
        }

        /// <summary>The endpoint entries of every report of the given type ("key", "avs", "nca", "cfg") received so far.</summary>
        protected static List<JObject> Reports(string type)
        {
            return Activities().Where(a => ((string)a["type"]).EndsWith(".JSON"))
                .Select(a => JObject.Parse((string)a["description"]))
                .Where(r => (string)r["type"] == type)
                .SelectMany(r => r["endpoints"].Cast<JObject>()).ToList();
        }

        protected static JObject LastReport(string type, long id)
        {
            return Reports(type).LastOrDefault(e => (long)e["id"] == id);
        }

        protected static string Admin(string pathAndQuery)
        {
            using (var client = new WebClient()) return client.UploadString(ControlUrl + "/admin/" + pathAndQuery, "");
        }

        /// <summary>An operator action on the endpoint stand-in of that id (port 18000 + id).</summary>
        protected static void Operate(long id, string action)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("admin:secret"));
                client.UploadString(string.Format("http://127.0.0.1:{0}/{1}", 18000 + id, action), "");
            }
        }

        protected static T WaitFor<T>(Func<T> probe, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                T value = probe();
                if (!Equals(value, default(T))) return value;
                if (DateTime.Now > end) throw new TimeoutException("Condition not met in " + seconds + " s");
                Thread.Sleep(250);
            }
        }

        private static bool Try(Func<object> probe)
        {
            try
            {
                return probe() != null;
            }
            catch (WebException)
            {
                return false;
            }
        }
    }
}
