/*
 * Wraps the online control service behind one shared instance that logs in, loads the server's
 * configuration into a key/value map and sends log activities. The constructor reads the
 * configuration file and creates the service. Login must succeed before session calls, and it
 * reloads the config map through FetchConfig. GetConfigValue reads that map and fetches it lazily,
 * and Refresh forces a later refetch when the server reports newer config. Calls made through
 * Invoke log in again and retry once after a session expiry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Sellano.Common;
using Sellano.vMonitor.VCR;
using Logger = NLog.Logger;
using NLog;
using Activity = Sellano.vMonitor.VCR.Activity;

namespace Sellano.vMonitor
{
    public class ServiceWrapper : ILogSink, IDisposable
    {
        /// <summary>
        /// Created on first access through either Instance or ConfigInstance. Whichever runs first
        /// fixes the config flag, and later access through either property returns that same
        /// object.
        /// </summary>
        private static ServiceWrapper _instance;
        public static ServiceWrapper Instance
        {
            get
            {
                return _instance ?? (_instance = new ServiceWrapper(false));
            }
        }

        public static ServiceWrapper ConfigInstance
        {
            get
            {
                return _instance ?? (_instance = new ServiceWrapper(true));
            }
        }

        private IVControlService _service;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        internal R2Config R2Config;
        private ConfigValue[] _configValues;

        private readonly Dictionary<string, string> _configValueMap = new Dictionary<string, string>();

        // Ctor
        // if config, then a missing configuration file is not an error
        private ServiceWrapper(bool config)
        {
            // Registered as the logger sink before the file is read, so the assignment stays in
            // place even if construction then throws.
            AsyncLogger.Instance.Sink = this;

            try
            {
                string configFilename = AppConstant.ConfigFilename;

                R2Config = new R2Config(configFilename);
                _service = new OnlineService(R2Config);

                // With config true, a missing file only ends construction early, with R2Config and
                // _service already created. With config false, the exception is thrown inside the
                // try, so it is logged as fatal and rethrown.
                if (!R2Config.HasFile())
                {
                    if (config)
                    {
                        // the missing config file was expected
                        return;
                    }
                    else throw new Exception("Configuration file not found: " + configFilename);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Fatal error.");
                throw;
            }
        }

        /// <summary>
        /// An existing session is closed first, and proxy settings are applied before the login
        /// request. Config is fetched only after login, and the log level defaults to Info. Any
        /// failure is logged and rethrown as a FatalException wrapping the original.
        /// </summary>
        public void Login()
        {
            if (_service.Session != null) Logout();
            
            try
            {
                CreateClient(R2Config);

                R2Config.ApplyProxySettings();
                _service.Login(R2Config.ServerUsername, R2Config.ServerPassword);

                FetchConfig();

                string logLevel = GetConfigValue(AppConstant.LogLevel_Config, "Info");
                ServerLoggingTarget.SetLevel(logLevel);

                string selectiveTracing = GetConfigValue(AppConstant.SelectiveTracing, "");
                if (!string.IsNullOrEmpty(selectiveTracing))
                    ServerLoggingTarget.SetSelectiveTracing(selectiveTracing);
            }
            catch (Exception e)
            {
                Logger.Fatal(e, "Login failed.");
                throw new FatalException("Login failed", e);
            }
        }

        internal static ClientInfo CreateClient(R2Config config)
        {
            var version = Assembly.GetAssembly(typeof(ServiceWrapper)).GetName().Version;
            string versionStr = string.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);

            return new ClientInfo
                       {
                           platform = Platform.Windows,
                           platformSpecified = true,
                           appType = AppConstant.ClientAppType,
                           macAddress = config.MacAddress,
                           computerName = Environment.MachineName,
                           version = versionStr,
                           clientClockTime = DateTime.Now,
                           clientClockTimeSpecified = true,
                            miscData = StringDataUtil.ComposeData(WorkerMiscInfo.Get())
                       };
        }

        internal bool IsSessionAdmin()
        {
            // Reads the admin flag of the current session, so it needs a prior successful Login.
            return _service.Session.admin;
        }

        private void FetchConfig()
        {
            Logger.Trace("{0} started.", LogHelper.LogMethod());

            _configValues = _service.GetConfig();
            // The map is rebuilt on each fetch, so keys the server no longer returns disappear.
            _configValueMap.Clear();

            // Most keys are copied as they are, but the ExtraConfig value is split into
            // semicolon-separated key=value pairs with trimmed parts. "a=1; b = 2;;c" adds a→1 and
            // b→2, skips the empty piece and warns about "c"; "x=y=z" splits into three parts and
            // only gets a warning.
            foreach (var c in _configValues)
            {
                if (c.key == AppConstant.ExtraConfig && c.value != null)
                {
                    foreach (string s in c.value.Split(';'))
                    {
                        string[] pair = s.Split('=');
                        if (pair.Length == 2)
                        {
                            ConfigUtil.AddToHash(_configValueMap, pair[0].Trim(), pair[1].Trim());
                            Logger.Trace("Added extra parameter {0}={1} to ConfigUtil", pair[0].Trim(), pair[1].Trim());
                        }
                        else if (s.Trim() != "") Logger.Warn("Invalied extra config value {0}", s);
                    }
                }
                else ConfigUtil.AddToHash(_configValueMap, c.key, c.value);
            }
        }

        // Get configuration key with default.
        public string GetConfigValue(string key, string defaultValue)
        {
            Logger.Trace("{0} started. Parameters: key: ({1}), defaultValue: ({2})", LogHelper.LogMethod(), key, defaultValue);
            string val = GetConfigValue(key);
            // An empty stored value counts as missing, so the default is returned both for empty
            // keys and for absent ones.
            return !string.IsNullOrEmpty(val) ? val : defaultValue;
        }

        // Get configuration key.
        public string GetConfigValue(string key)
        {
            Logger.Trace("{0} started. Parameters: key: ({1})", LogHelper.LogMethod(), key);
            // A null array, at first use or after Refresh saw newer config, triggers FetchConfig
            // and so a GetConfig call to the service. An unknown key returns null.
            if (this._configValues == null)
            {
                FetchConfig();
            }
            string result;
            Logger.Trace("{0} result {1}", LogHelper.LogMethod(), _configValueMap.TryGetValue(key, out result) ? result : null);
            return _configValueMap.TryGetValue(key, out result) ? result : null;
        }

        public Endpoint[] GetAllEndpointsForCurrentOrg()
        {
            Logger.Trace("{0} started.", LogHelper.LogMethod());
            return _service.GetAllEndpointsForCurrentOrg();
        }

        public Endpoint[] GetEndpoints()
        {
            Logger.Trace("{0} started.", LogHelper.LogMethod());
            return _service.GetEndpointList();
        }

        public void UpdateEndpointInfo(Endpoint endpoint)
        {
            Logger.Trace("{0} started. Parameters: endpoint: (empty - {1})", LogHelper.LogMethod(), endpoint == null);
            _service.UpdateEndpointInfo(endpoint);
        }

        public void Logout()
        {
            Logger.Trace("{0} started.", LogHelper.LogMethod());
            if (_service.Session != null)
            {
                _service.Logout();
            }
        }

        // result: whether the config is updated
        public bool Refresh()
        {
            Logger.Trace("{0} started.", LogHelper.LogMethod());

            // capture the last updated configuration time before the refresh
            DateTime oldTime = _service.Session.lastConfigUpdatedTime;

            // Going through Invoke means an expired session leads to a new Login and one retry.
            this.Invoke<bool>(() => _service.RefreshLogin());

            // compare the new time to old time as indication whether we got
            // any config data back
            if (_service.Session.lastConfigUpdatedTime > oldTime)
            {
                // Clearing the array makes the next GetConfigValue call fetch the config again.
                _configValues = null;
                return true;
            }

            return false;
        }

        public void Log(Activity[] activities)
        {
            Logger.Trace("{0} started. Parameters: activities: ({1})", LogHelper.LogMethod(), activities == null);
            this.Invoke(() => _service.Log(activities));
        }

        /// <summary>
        /// Errors are sorted by message text. "session expired" leads to Login and one retry, whose
        /// own failure propagates. "active session is already running" becomes a FatalException
        /// with that message. Anything else is rethrown by the bare throw with its original stack.
        /// </summary>
        private void Invoke(System.Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("session expired"))
                {
                    Login();
                    action.Invoke();
                }
                else if (ex.Message.Contains("active session is already running"))
                {
                    throw new FatalException(ex.Message);
                }
                else throw;
            }
        }

        /// <summary>
        /// Handles errors like the void overload and returns the action's value, taken from the
        /// retry when one happens.
        /// </summary>
        private T Invoke<T>(Func<T> action)
        {
            try
            {
                return action.Invoke();
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("session expired"))
                {
                    Login();
                    return action.Invoke();
                }
                
                if (ex.Message.Contains("active session is already running"))
                {
                    throw new FatalException(ex.Message);
                }
                
                throw;
            }
        }

        public void WriteLog(LogMessage[] messages)
        {
            // Each LogMessage becomes one Activity in the same order, with its time marked as
            // specified. A Context holding a boxed long sets endpointId, as
            // ReportingManager.CreateLogEntry produces; any other or missing Context leaves it
            // unset.
            var activities = new Activity[messages.Length];
            int i = 0;
            foreach (var value in messages)
            {
                var activity = new Activity
                    {
                        type = value.Type,
                        description = value.Message,
                        time = value.Time,
                        timeSpecified = true
                    };

                var epID = value.Context as long?;
                if (epID.HasValue)
                {
                    activity.endpointId = epID.Value;
                    activity.endpointIdSpecified = true;
                }

                activities[i++] = activity;
            }

            // Sent through Log, so the batch gets the same expired-session retry as other Invoke
            // calls.
            this.Log(activities);
        }

        public void Dispose()
        {
            // Logout calls the service only when a session exists, so disposing before login makes
            // no service call.
            Logout();
        }
    }
}
