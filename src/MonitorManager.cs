/*
 * Joins the parts of the monitor: logs in, reads the server settings, creates a Monitor per endpoint
 * of the server's list, routes their reports to the ReportingManager and their call history to the
 * MonitorHistory, and keeps the monitors in step with the server's settings and endpoint list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Newtonsoft.Json;
using NLog;
using Sellano.Codec;
using Sellano.Codec.D3;
using Sellano.Common;
using Sellano.vMonitor.VCR;

namespace Sellano.vMonitor
{
    public class MonitorManager : IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Backing field of Instance, filled on the first read; no constructor is declared, so the
        /// new manager holds only empty dictionaries until Init runs.
        /// </summary>
        private static MonitorManager _instance;

        /// <summary>
        /// Monitors keyed by endpoint id; AddMonitor and RemoveMonitor change it, together with
        /// _endpoints, while holding a lock on this dictionary.
        /// </summary>
        internal readonly Dictionary<long, Monitor> _monitors = new Dictionary<long, Monitor>();
        /// <summary>
        /// Endpoint record last added for each id; OnMonitorStateChange reads it once a driver has
        /// loaded and sends it back to the server with model and serial number.
        /// </summary>
        private readonly Dictionary<long, Endpoint> _endpoints = new Dictionary<long, Endpoint>();
        internal ReportingManager _reportingManager;
        internal MonitorHistory _history;
        /// <summary>
        /// Raises Elapsed every 1000 ms on a thread-pool thread, each time calling DoReporting.
        /// </summary>
        private Timer _reportingTimer;

        /// <summary>
        /// Read by ReadSettings (defaults 5000, 60000 and 60000) and handed to each Monitor when
        /// AddMonitor creates it; this class gives running monitors no later values.
        /// </summary>
        private int _minInterval;
        private int _maxInterval;
        private int _sparkInterval;
        private string _driverDefinition;
        /// <summary>
        /// True only for the exact text "true"; "True" or "1" read as false.
        /// </summary>
        private bool _betaEnabled;
        private string _solarwindsUrl;
        private string _solarwindsUsername;
        private string _solarwindsPassword;

        public static MonitorManager Instance
        {
            get { return _instance ?? (_instance = new MonitorManager()); }
        }

        /// <summary>
        /// Login comes first and settings next, since the ReportingManager and each Monitor are
        /// built from the values ReadSettings stores; _history must exist before the loop because
        /// AddMonitor registers every endpoint with it.
        /// </summary>
        public void Init()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            ServiceWrapper.Instance.Login();
            ReadSettings();

            _reportingManager = new ReportingManager(_minInterval, _maxInterval, _betaEnabled);
            _reportingManager.StartReporting();
            _history = new MonitorHistory(DateTime.Now);

            foreach (Endpoint endpoint in ServiceWrapper.Instance.GetEndpoints())
            {
                AddMonitor(endpoint);
            }

            _reportingTimer = new Timer(1000);
            _reportingTimer.Elapsed += (sender, e) => _reportingManager.DoReporting();
            _reportingTimer.Start();
        }

        /// <summary>
        /// A config value that is not a whole number makes Convert.ToInt32 throw FormatException,
        /// which escapes Init but is caught and logged by CheckConfig.
        /// </summary>
        private void ReadSettings()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            ServiceWrapper service = ServiceWrapper.Instance;
            _minInterval = Convert.ToInt32(service.GetConfigValue(AppConstant.ConfigPollIntervalMin, "5000"));
            _maxInterval = Convert.ToInt32(service.GetConfigValue(AppConstant.ConfigPollIntervalMax, "60000"));
            _sparkInterval = Convert.ToInt32(service.GetConfigValue(AppConstant.ConfigPollIntervalSpark, "60000"));
            _driverDefinition = service.GetConfigValue(AppConstant.DriverDefinitionXML, "");
            _betaEnabled = service.GetConfigValue(AppConstant.BetaFlag, "false") == "true";
            _solarwindsUrl = service.GetConfigValue(AppConstant.SolarwindsHost);
            _solarwindsUsername = service.GetConfigValue(AppConstant.SolarwindsUsername);
            _solarwindsPassword = service.GetConfigValue(AppConstant.SolarwindsPassword);
        }

        /// <summary>
        /// Wires the new monitor's data to the ReportingManager and its call history to this
        /// endpoint's history entry, stores it, then starts its driver load.
        /// </summary>
        private void AddMonitor(Endpoint endpoint)
        {
            logger.Trace("{0} started. Parameters: endpoint: ({1})", LogHelper.LogMethod(), endpoint.id);
            var monitor = new Monitor(_minInterval, _maxInterval, _sparkInterval, _driverDefinition)
            {
                solarwindsUrl = _solarwindsUrl,
                solarwindsUsername = _solarwindsUsername,
                solarwindsPassword = _solarwindsPassword
            };
            MonitorHistoryEntry history = _history.AddMonitor(endpoint.id);

            // The monitor's data must be a Dictionary<long, object>; the cast throws for any other
            // type.
            monitor.OnMonitorData += data => _reportingManager.AddStatus((Dictionary<long, object>)data);
            // All handlers are attached before LoadDriverAsync is called, so a state change caused
            // by the load reaches OnMonitorStateChange.
            monitor.OnMonitorStateChange += OnMonitorStateChange;
            monitor.OnSaveCallHistory = (m, call) => history.SaveCallEntry(call);
            monitor.OnQueryCallHistory = (m, callId) => history.callLog.FindCallEntry(callId);

            lock (_monitors)
            {
                _monitors[endpoint.id] = monitor;
                _endpoints[endpoint.id] = endpoint;
            }

            monitor.LoadDriverAsync(endpoint.id, new CodecInfo
            {
                Name = endpoint.name,
                Address = endpoint.address,
                UserName = endpoint.username,
                Password = endpoint.password,
                driverID = endpoint.driverId
            });
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException for an id with no monitor; the monitor is
        /// disposed after the lock is released, so the lock covers only the dictionary change.
        /// </summary>
        private void RemoveMonitor(long endpointId)
        {
            logger.Trace("{0} started. Parameters: endpointId: ({1})", LogHelper.LogMethod(), endpointId);
            Monitor monitor;
            lock (_monitors)
            {
                monitor = _monitors[endpointId];
                _monitors.Remove(endpointId);
            }
            monitor.Dispose();
        }

        /// <summary>
        /// Handles two states: Loaded sends the endpoint's model and serial number to the server
        /// and starts monitoring, and ConnectionLost is recorded in the history; other states are
        /// only traced.
        /// </summary>
        private void OnMonitorStateChange(object sender)
        {
            var monitor = (Monitor)sender;
            logger.Trace("{0} started. Parameters: monitor: ({1}), state: ({2})", LogHelper.LogMethod(), monitor.EndpointID, monitor.monitorState);

            if (monitor.monitorState == MonitorState.Loaded)
            {
                CodecInfo info = monitor.TransferCodecInfo(monitor.CodecInformation, ((D3CodecDriver)monitor.d3Driver).Variables);
                try
                {
                    Endpoint endpoint = _endpoints[monitor.EndpointID];
                    // A null miscData is parsed as an empty string, for which Json.NET returns
                    // null, so a new MiscData is used.
                    MiscData miscData = JsonConvert.DeserializeObject<MiscData>(endpoint.miscData ?? "") ?? new MiscData();
                    miscData.model = info.Model;
                    miscData.serialNumber = info.SerialNumber;
                    // NullValueHandling.Ignore leaves null properties, such as a missing serial
                    // number, out of the stored JSON.
                    endpoint.miscData = JsonConvert.SerializeObject(miscData, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    ServiceWrapper.Instance.UpdateEndpointInfo(endpoint);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Unable to update endpoint info {0} ({1}).", info.Name, monitor.EndpointID);
                }
                // Outside the try, so monitoring starts even when the endpoint update failed.
                monitor.StartMonitoring();
            }
            else if (monitor.monitorState == MonitorState.ConnectionLost)
            {
                _history.ConnectionLost(monitor.EndpointID);
            }
        }

        /// <summary>
        /// Follows changes of the server's settings and endpoint list, and loads failed monitors again.
        /// </summary>
        public void CheckConfig()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            // An exception anywhere ends the pass there and is logged, so endpoints after a
            // failing one wait for the next call.
            try
            {
                // Settings and the endpoint list are read again only when Refresh returns true;
                // the reload of failed monitors below runs on every call.
                if (ServiceWrapper.Instance.Refresh())
                {
                    ReadSettings();
                    Endpoint[] endpoints = ServiceWrapper.Instance.GetEndpoints();

                    foreach (Endpoint endpoint in endpoints)
                    {
                        Monitor monitor;
                        if (!_monitors.TryGetValue(endpoint.id, out monitor))
                        {
                            AddMonitor(endpoint);
                            continue;
                        }

                        monitor.SetDriverFactoryDefinition(_driverDefinition);
                        // A monitor whose driver is loaded and whose definition changed is
                        // replaced by a new Monitor built with the current settings.
                        if (monitor.d3Driver != null && monitor.CheckForDriverUpdate(endpoint.driverId, monitor.GetDriverHashCode()))
                        {
                            logger.Info("Driver definition changed for {0} ({1})", endpoint.name, endpoint.id);
                            RemoveMonitor(endpoint.id);
                            AddMonitor(endpoint);
                        }
                    }

                    // ToList snapshots the ids because RemoveMonitor changes _monitors during the
                    // loop. Example: monitors 1, 2, 3 and server ids 2, 3, 4 give 4 added above
                    // and 1 removed here.
                    foreach (long id in _monitors.Keys.Except(endpoints.Select(e => e.id)).ToList())
                    {
                        RemoveMonitor(id);
                        _history.RemoveMonitor(id);
                    }
                }

                foreach (Monitor monitor in _monitors.Values.Where(m => m.IsFailed()).ToList())
                {
                    monitor.ReloadMonitorAsync();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Config check failed.");
            }
        }

        /// <summary>
        /// Init must have run, since the timer and the ReportingManager are used directly. Stopping
        /// the timer first ends the regular DoReporting calls; monitors are removed over a snapshot
        /// of the ids, a last SendStatus goes out before reporting stops, and the service is
        /// disposed last.
        /// </summary>
        public void Dispose()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            _reportingTimer.Stop();
            foreach (long id in _monitors.Keys.ToList())
            {
                RemoveMonitor(id);
            }
            _reportingManager.SendStatus();
            _reportingManager.StopReporting();
            AsyncLogger.Instance.Flush();
            ServiceWrapper.Instance.Dispose();
        }
    }
}
