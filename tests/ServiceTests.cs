/*
 * Exercises the server-facing services end to end: the config form's login test, ServiceWrapper
 * settings and endpoint calls, settings refresh, a SolarWinds query, promoting an offline local
 * session, OnlineService round trips and reporting. Each test reads back what the server recorded
 * through helpers from HostTest. ServiceWrapper.Instance and LocalStoreManager.Instance are shared
 * across tests. So most tests call Login first, and the config test restores the saved settings
 * and app type in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Sellano.Codec;
using Sellano.Common;
using Sellano.vMonitor.Config;
using Sellano.vMonitor.VCR;
using Xunit;

namespace Sellano.vMonitor.Tests
{
    /// <summary>
    /// The server-facing jobs: the config utility, ServiceWrapper, OnlineService, the local store, SolarWinds, reporting.
    /// </summary>
    public class ServiceTests : HostTest
    {
        [Fact]
        public void ConfigUtilityShowsSavedSettingsAndTellsTheLoginsOutcome()
        {
            // Captured before the form runs so the finally block can write the usual credentials
            // back through this same instance.
            R2Config config = ServiceWrapper.ConfigInstance.R2Config;
            try
            {
                using (var form = new ConfigForm())
                {
                    // Showing the form raises its Load event, and the assertions below expect the
                    // saved URL and password to be in the boxes already.
                    form.Show();
                    // Find with searchAllChildren true also looks inside nested containers. Single
                    // throws when a name is missing or duplicated, so a renamed control fails
                    // right at lookup.
                    Func<string, Control> find = name => form.Controls.Find(name, true).Single();
                    // Fills the three boxes, clicks Test and returns the status label text.
                    // PerformClick runs the click handler on this thread before returning.
                    Func<string, string, string, string> test = (url, user, password) =>
                    {
                        find("textBoxServerUrl").Text = url;
                        find("textBoxUsername").Text = user;
                        find("textBoxPassword").Text = password;
                        // The server log sink logs in again after a failed login; let it finish first.
                        AsyncLogger.Instance.Flush();
                        ((Button)find("buttonTest")).PerformClick();
                        return find("labelStatus").Text;
                    };
                    Assert.Equal(ControlUrl, find("textBoxServerUrl").Text);
                    Assert.Equal("monitor123", find("textBoxPassword").Text);

                    Assert.Equal("Invalid credentials. Please try again.", test(ControlUrl, "monitor", "wrong"));
                    // Re-reading the config file shows that Test saves the entered password even
                    // when the login is rejected.
                    Assert.Equal("wrong", new R2Config(AppConstant.ConfigFilename).ServerPassword);
                    Assert.Equal("vEndpointMonitor Feature is disabled. Please contact administrator.", test(ControlUrl, "nofeature", "nofeature123"));
                    // Only the prefix is checked for this URL.
                    Assert.StartsWith("Login failed", test("http://127.0.0.1:18099", "monitor", "monitor123"));
                    Assert.Equal("Connection successful.", test(ControlUrl, "monitor", "monitor123"));
                }
                // The finally block resets ClientAppType because this assertion expects the config
                // utility's app type on the most recent login.
                Assert.Equal("vEndpointMonitorConfig", (string)Received()["logins"].Last()["client"]["appType"]);
            }
            finally
            {
                // Restores the app type and the saved account so later tests that share the
                // singleton log in normally.
                AppConstant.ClientAppType = "vEndpointMonitor";
                config.ServerUrl = ControlUrl;
                config.ServerUsername = "monitor";
                config.ServerPassword = "monitor123";
                config.Save();
            }
        }

        [Fact]
        public void ServiceWrapperReadsSettingsEndpointsAndWritesToTheServer()
        {
            ServiceWrapper service = ServiceWrapper.Instance;
            service.Login();

            // A stored value wins over the default ("2000" rather than "5000"), and a missing key
            // falls back to the default. Without a default, a key with no value returns null.
            Assert.Equal("2000", service.GetConfigValue(AppConstant.ConfigPollIntervalMin, "5000"));
            Assert.Equal("fallback", service.GetConfigValue("no.such.key", "fallback"));
            Assert.Equal("Lab", service.GetConfigValue("site"));
            Assert.Null(service.GetConfigValue(AppConstant.ExtraConfig));
            // The current endpoints are ids 101 to 104, while the org-wide list holds five.
            Assert.Equal(new long[] { 101, 102, 103, 104 }, service.GetEndpoints().Select(e => e.id));
            Assert.Equal(5, service.GetAllEndpointsForCurrentOrg().Length);

            service.UpdateEndpointInfo(new Endpoint { id = 102, model = "Room Kit Pro" });
            // Context carries the endpoint id as a long, and the server records it as endpointId
            // "101".
            service.WriteLog(new[] { new LogMessage { Type = "Info", Message = "from 101", Time = DateTime.Now, Context = 101L } });

            JObject received = Received();
            Assert.Equal("Room Kit Pro", (string)received["endpointUpdates"].Single()["model"]);
            Assert.Equal("101", (string)received["activities"].Single(a => (string)a["description"] == "from 101")["endpointId"]);
        }

        [Fact]
        public void RefreshTellsWhenTheServersSettingsChanged()
        {
            ServiceWrapper service = ServiceWrapper.Instance;
            service.Login();
            // Nothing has changed since login, so this is false. After the admin call changes the
            // poll minimum, it is true and the new value is visible.
            Assert.False(service.Refresh());

            Admin("setting?key=vmon.poll.min.interval&value=3000");
            Assert.True(service.Refresh());
            Assert.Equal("3000", service.GetConfigValue(AppConstant.ConfigPollIntervalMin));
        }

        [Fact]
        public void SolarwindsQueryGivesTheSwitchPortsDetailsUrl()
        {
            const string query = "SELECT i.DetailsUrl FROM Orion.NPM.Interfaces i WHERE i.Node.IPAddress = '127.0.0.1' and i.InterfaceName= 'Gi1/0/11'";
            Assert.Equal(new[] { "https://localhost/Orion/Interfaces/InterfaceDetails.aspx?NetObject=I:11" },
                new SolarwindsInfoService("https://localhost", "swadmin", "swsecret").DeviceQuery(query));
            // A wrong password gives an empty result instead of throwing.
            Assert.Empty(new SolarwindsInfoService("https://localhost", "swadmin", "wrong").DeviceQuery(query));
        }

        [Fact]
        public void OfflineSessionIsPromotedToTheServer()
        {
            ServiceWrapper.Instance.Login();
            LocalStoreManager store = LocalStoreManager.Instance;
            // The local store rejects an account other than the monitor login with FatalException.
            Assert.Throws<FatalException>(() => store.Login("someone", "else"));

            store.Login("monitor", "monitor123");
            store.CurrentSessionStore.SaveCallEvent(new CallEvent());
            store.CurrentSessionStore.Log(new[] { new Activity { type = "Info", description = "offline" }, new Activity { type = "Debug", description = "offline debug" } });
            store.Logout();
            // Logging out leaves the call event and activities stored locally until they are
            // promoted.
            Assert.True(store.HasLocalData());

            var online = new OnlineService(ServiceWrapper.Instance.R2Config);
            online.Login();
            // Promotion sends the local call events and activities to the server and then clears
            // them. The Info activity arrives, but the Debug one is not forwarded.
            store.Promote(online, new OnlineService(ServiceWrapper.Instance.R2Config), false);

            Assert.False(store.HasLocalData());
            JObject received = Received();
            Assert.NotEmpty(received["callEvents"]);
            Assert.Contains(received["activities"], a => (string)a["description"] == "offline");
            Assert.DoesNotContain(received["activities"], a => (string)a["description"] == "offline debug");
        }

        [Fact]
        public void OnlineServiceCallsReachTheServerAndComeBack()
        {
            var service = new OnlineService(ServiceWrapper.Instance.R2Config);
            service.Login();

            var callEvent = new CallEvent();
            service.SaveCallEvent(callEvent);
            // SaveCallEvent writes the server-assigned id back into the object it is passed.
            Assert.True(callEvent.idSpecified && callEvent.id > 0);

            string countries = service.FetchDataSet("countries", DateTime.MinValue, false);
            Assert.StartsWith("DE;Germany", countries);
            // The fetched data set is also cached under "DataSet:" plus its name.
            Assert.Equal(countries, LocalStoreManager.Cache.Get("DataSet:countries"));

            service.SaveLayout(new Layout { endpointId = 101, name = "two up" });
            Layout layout = service.GetLayouts(101).Single();
            Assert.Equal("two up", layout.name);
            service.DeleteLayout(layout.id);
            // The ?? lets a null reply count as empty once the only layout is deleted.
            Assert.Empty(service.GetLayouts(101) ?? new Layout[0]);

            service.UpdateSourceLabel(101, "<labels><label input=\"1\">Camera</label></labels>");
            Assert.Equal("<labels><label input=\"1\">Camera</label></labels>", service.GetSourceLabels(101));
        }

        [Fact]
        public void ReportingKeepsTheLatestSnapshotOfEachKindAndDropsBetaFieldsWhenBetaIsOff()
        {
            ServiceWrapper.Instance.Login();
            var reporting = new ReportingManager(0, 60000, false);
            reporting.AddStatus(new Dictionary<long, object> { { 101, new EndpointSnapshotCQR(101, "InCall", "") } });
            reporting.AddStatus(new Dictionary<long, object> { { 101, new EndpointSnapshotCQR(101, "LoadedAndIdle", "") } });
            reporting.AddStatus(new Dictionary<long, object>
            {
                { 101, new EndpointSnapshotAVS(101, "LoadedAndIdle", "") { audioStatus = new AudioInfo(), duplexConfiguration = "Full" } }
            });
            reporting.AddStatus(new Dictionary<long, object> { { 101, new EndpointNonCallActivity(101) { headCount = 3 } } });

            // Before StartReporting, DoReporting sends nothing. After it starts, only the latest
            // snapshot of each kind goes out, so the second CQR status, LoadedAndIdle, replaces
            // InCall.
            reporting.DoReporting();
            Assert.Empty(Reports("key"));
            reporting.StartReporting();
            reporting.DoReporting();

            Assert.Equal("LoadedAndIdle", (string)Reports("key").Single()["status"]);
            JObject avs = Reports("avs").Single();
            // audioStatus and duplexConfiguration were set on the AVS snapshot but are absent from
            // the report.
            Assert.Null(avs["audioStatus"]);
            Assert.Null(avs["duplexConfiguration"]);
            // The non-call activity with a head count produces no report.
            Assert.Empty(Reports("nca"));
        }
    }
}
