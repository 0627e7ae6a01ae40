/*
 * Watches one codec endpoint. LoadDriverAsync or ReloadMonitorAsync loads the driver on a task
 * pool. StartMonitoring then runs a polling thread that pings the command and feedback channels
 * and gathers call-quality, audio/video-status, configuration and non-call-activity snapshots.
 * Each snapshot goes out through OnMonitorData as a dictionary keyed by endpoint ID. Driver
 * notifications for calls, presentation, video, mute, sign-in and connection health update the
 * shared fields _callStatusInfo, _statusdata, monitorState and the activity timestamps, and
 * OnMonitorStateChange reports state transitions to the owner. StopMonitoring and Dispose end the
 * polling thread through bExitThread and SignalDataMonitor, and CheckForDriverUpdate compares a
 * merged driver definition hash with a given one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Sellano.Codec;
using Sellano.Codec.D3;
using Sellano.Common;
using System.Diagnostics;
using NLog;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Sellano.vMonitor
{
    /// <summary>
    /// One instance serves one endpoint ID. Its report dictionaries hold only that ID as a key, so
    /// several monitors can publish to a shared receiver without their entries colliding.
    /// </summary>
    internal class Monitor : IDisposable
    {
        /// <summary>
        /// Twenty seconds, in milliseconds. A channel is pinged only when its last recorded
        /// activity is older than this. Call changes, presentation changes, success notifications
        /// and data retrievals all refresh the timestamps, so pings happen only on quiet channels.
        /// </summary>
        private const int PingInterval = 20000;
        /// <summary>
        /// Threshold for a single call's accumulated error count in _callDataRequests. The count
        /// only grows while the call lives and is dropped when the call ends, so failures need not
        /// be consecutive. At this count GetEndpointCallDetails asks the driver whether the call
        /// still exists.
        /// </summary>
        private const int CallDataRetrievalAttempts = 5;

        /// <summary>
        /// Raised with this Monitor as the argument after load success or failure, stop, disposal,
        /// task errors, and connection loss or recovery.
        /// </summary>
        public event GenericCallback<object> OnMonitorStateChange;
        /// <summary>
        /// Raised with one of the report dictionaries (CQR, AVS, config or non-call activity). The
        /// same dictionary instance is passed each time until a load or reload replaces it.
        /// </summary>
        public event GenericCallback<object> OnMonitorData;

        /// <summary>
        /// Invoked without a null check for every in-call entry in each call-change notification,
        /// so the owner must assign it before calls are reported.
        /// </summary>
        public Action<Monitor, RecentCallEntry> OnSaveCallHistory;
        /// <summary>
        /// Also invoked without a null check for each in-call entry. A non-null result supplies the
        /// stored start time that overrides the endpoint's own start time.
        /// </summary>
        public Func<Monitor, int, RecentCallEntry> OnQueryCallHistory;

        public CodecInfo CodecInformation
        {
            get { return _info; }
            set { _info = value; }
        }

        public long EndpointID
        {
            get { return _epID; }
            set { _epID = value; }
        }

        /// <summary>
        /// Percentage of call-detail requests that failed since the counters were last zeroed. For
        /// example, 3 errors over 12 requests gives 25.0. Zero requests returns 0 instead of
        /// dividing by zero. StartMonitoring zeroes both counters, and so does every data retrieval
        /// made while no call is connected, so the figure only covers the current stretch of
        /// connected calls.
        /// </summary>
        public double DataFailureRate
        {
            get
            {
                if (_numCallDetailRequestsMade == 0)
                    return 0;

                double rate = (double)_dataErrorCount / _numCallDetailRequestsMade;
                return 100.0 * rate;
            }
        }

        private CodecDriverManager driverManager;
        /// <summary>
        /// Copied as a string into every CQR, AVS and config report. It becomes InCall or
        /// LoadedAndIdle on call changes, LoadedAndIdle on reconnection and Undertermined on load
        /// failure.
        /// </summary>
        public EndpointStatus endpointStatus;
        public string endpointStatusReason;
        #region Member Variables

        /// <summary>
        /// Volatile because the polling thread, driver notification threads and the owner read and
        /// write it without a lock. Most gates check it: pings and call-detail gathering need
        /// Monitoring, and connection-loss handling uses ConnectionLost to report only once.
        /// </summary>
        public volatile MonitorState monitorState;

        /// <summary>
        /// Last presentation state from the notification interface. It is copied into the
        /// Presentation field of every Call that RequestData returns.
        /// </summary>
        internal PresentationStatus _presentationStatus = PresentationStatus.Unknown;
        /// <summary>
        /// Loop condition of MonitorThread. Once set, it is never cleared, so a new StartMonitoring
        /// after an exiting stop would start a thread that ends at its first check.
        /// </summary>
        public volatile bool bExitThread = false;
        /// <summary>
        /// Set when a connection loss has been reported to OnMonitorStateChange. The matching
        /// recovery is reported only while it is set, which pairs each loss with one recovery
        /// message.
        /// </summary>
        internal bool _errorNotification = false;

        // driver related
        CodecInfo _info = null;
        internal ICodecDriver d3Driver = null;
        /// <summary>
        /// Used while any call is connected, alerting or incoming. It also serves as the warning
        /// threshold for slow per-call retrievals in RequestData.
        /// </summary>
        internal int _activePollingInterval;
        /// <summary>
        /// Used while the endpoint has no call activity. It also sets how often MonitorThread
        /// republishes the AVS report with a fresh uptime.
        /// </summary>
        internal int _passivePollingInterval;
        /// <summary>
        /// Interval actually used by MonitorThread for the data monitor. The call-change handler
        /// switches it between the active and passive values.
        /// </summary>
        internal int _currentPollingInterval;
        /// <summary>
        /// Period for collecting non-call activity. Collection happens only when the driver has the
        /// CollectSparkStatus capability.
        /// </summary>
        internal int _sparkPollingInterval;

        // monitor task for managing driver monitor
        internal AsyncTask monitorTask = null;
        /// <summary>
        /// Replaced by CreateLoadTask on every load or reload, which disposes the previous pool
        /// first.
        /// </summary>
        internal AsyncTaskPool loadTask = null;

        //cached cqr info
        internal List<CallStatsEntry> _callStatusInfo;

        /// <summary>
        /// Each of these four report maps is recreated on load and reload, with the endpoint ID as
        /// key and a null placeholder. The key therefore already exists, and Count is 1 before any
        /// real data arrives.
        /// </summary>
        internal Dictionary<long, object> _cqrReport;
        internal Dictionary<long, object> _avsReport;
        internal Dictionary<long, object> _configReport;
        internal Dictionary<long, object> _ncaReport;

        /// <summary>
        /// Written by the sign-in notification and only logged. Nothing in this class reads it to
        /// make a decision.
        /// </summary>
        private bool _endpointSignedIn = false;

        // total number failed data retrievals     
        internal Dictionary<int, Tuple<long, long>> _callDataRequests = new Dictionary<int, Tuple<long, long>>();

        // This is for debugging purposes only
        private int _threadID;

        // monitor timing 
        internal DateTime _lastCommandActivityTime = DateTime.MinValue;
        /// <summary>
        /// MinValue makes the first interval check pass immediately. StartMonitoring resets all of
        /// these to now, so a long offline period does not fire every check at once.
        /// </summary>
        internal DateTime _lastFeedbackActivityTime = DateTime.MinValue;
        /// <summary>
        /// Also throttles forced call-state refreshes in GetEndpointCallDetails to at most one per
        /// three minutes. Because StartMonitoring sets it to now, no forced refresh happens in the
        /// first three minutes of monitoring.
        /// </summary>
        internal DateTime _lastForceFeedbackTime = DateTime.MinValue;
        internal DateTime _lastMonitorTime = DateTime.MinValue;
        internal DateTime _lastAVStatusTime = DateTime.MinValue;
        internal DateTime _lastSparkStatusTime = DateTime.MinValue;

        /// <summary>
        /// Set by SignalDataMonitor. MonitorThread then runs ExecuteDataMonitor at its next 100 ms
        /// pass instead of waiting out _currentPollingInterval, and clears the flag after the run.
        /// </summary>
        public volatile bool monitorTrigger = false;

        /// <summary>
        /// Time of the first reported connection loss. Any success notification sets it back to
        /// MinValue.
        /// </summary>
        public DateTime elapsedDisconnectTime = DateTime.MinValue;

        public DateTime monitorStartTime = DateTime.MinValue;

        public DateTime callStartTime = DateTime.MinValue;

        private long _epID = -1;

        /// <summary>
        /// Counts of connected, alerting and incoming calls. notificationInterface_OnCallChange
        /// recomputes them from scratch and they drive IsInCall, isEndpointActive and the CQR
        /// numCalls value.
        /// </summary>
        internal StatusData _statusdata = new StatusData();

        public string monitorErrorMessage = "";

        /// <summary>
        /// QueryConfiguration looks up a switch-port link only when all three of these are
        /// non-empty. Otherwise the config report goes out without one.
        /// </summary>
        public string solarwindsUrl = null;
        public string solarwindsUsername = null;
        public string solarwindsPassword = null;

        #endregion


        #region Local Interface Cache

        internal ICodecFeedbackInterface _feedbackInterface = null;
        internal ICodecDataMonitorInterface _monitorInterface = null;
        internal ICodecNotificationInterface _notificationInterface = null;
        internal ICodecConfigInterface _configInterface = null;
        internal ICodecSnmpDataInterface _snmpDataInterface = null;
        internal ICodecTraceroute _tracerouteInterface = null;
        /// <summary>
        /// Guards only the check-and-set of bDataRequestPending. A second ExecuteDataMonitor that
        /// arrives while one is running logs a warning and returns instead of queuing, whether it
        /// came from the polling thread, a notification, StopMonitoring or load completion.
        /// </summary>
        private readonly object _dataRequestLock = new object();
        bool bDataRequestPending = false;

        //keep track of failed data retrievals
        internal long _dataErrorCount;
        /// <summary>
        /// Grows by one per per-call request in GetEndpointCallDetails.
        /// ExecuteDataMonitorForSingleConnection compares it before and after a retrieval to decide
        /// whether the CQR report changed enough to publish.
        /// </summary>
        internal long _numCallDetailRequestsMade;


        //keep track of any video state changes
        internal VideoInfo _vinfo;
        #endregion

        #region Constructors

        /// <summary>
        /// Only records the intervals and builds the driver manager, leaving the state at Created.
        /// No driver is loaded until LoadDriverAsync is called.
        /// </summary>
        public Monitor(int activePollingInterval, int passivePollingInterval, int sparkPollingInterval, string driverFactoryDefinition)
        {
            logger.Trace("Monitor starting... Parameters: activePollingInterval: ({1}), passivePollingInterval: ({2})", LogHelper.LogMethod(), activePollingInterval, passivePollingInterval);
            driverManager = new CodecDriverManager(driverFactoryDefinition);

            //Assign Polling Intervals - they need to be last
            _callStatusInfo = new List<CallStatsEntry>();
            _callDataRequests = new Dictionary<int, Tuple<long, long>>();
            endpointStatus = EndpointStatus.Undertermined;

            this.monitorState = MonitorState.Created;

            _activePollingInterval = activePollingInterval;
            _passivePollingInterval = passivePollingInterval;
            _sparkPollingInterval = sparkPollingInterval;
            _presentationStatus = PresentationStatus.Unknown;
            bExitThread = false;
            _numCallDetailRequestsMade = 0;
        }

        #endregion

        /// <summary>
        /// Forwards a new factory definition to the driver manager. It has no effect on a driver
        /// that is already loaded until the next load or reload.
        /// </summary>
        public void SetDriverFactoryDefinition(string driverDefinition)
        {
            logger.Trace("{0} started. Parameters: driverDefinition: ({1})", LogHelper.LogMethod(), driverDefinition);
            driverManager.SetDriverFactoryDefinition(driverDefinition);
        }

        #region Driver Load/Reload
        /// <summary>
        /// Load the codec driver
        /// </summary>
        /// <param name="codecInfo"></param>
        /// <returns></returns>
        internal void LoadDriverAsync(long epID, CodecInfo info)
        {
            logger.Trace("{0} started. Parameters: epID: ({1}), info: (empty - {2})", LogHelper.LogMethod(), epID, info == null);
            // Stored before the task starts because LoadDriverTask reads _info and the credentials
            // on the pool thread.
            _info = info;
            _epID = epID;

            //clear existing reports
            _cqrReport = new Dictionary<long, object>();
            // The null placeholder makes Count non-zero from the start. As a result,
            // MonitorThread's AVS and non-call publishing branches send this map even before any
            // snapshot is stored. Entries whose value is still null are skipped only when the
            // uptime is refreshed.
            _cqrReport[epID] = null;
            _avsReport = new System.Collections.Generic.Dictionary<long, object>();
            _avsReport[epID] = null;
            _configReport = new System.Collections.Generic.Dictionary<long, object>();
            _configReport[epID] = null;
            _ncaReport = new System.Collections.Generic.Dictionary<long, object>();
            _ncaReport[epID] = null;
            monitorErrorMessage = "";

            // Dereferences info, so a null CodecInfo throws here after the fields above have been
            // reset and before any task is created.
            logger.Info("Loading driver for {0} ({1})", info.Name, _epID);

            //call the asynchronus method
            loadTask = CreateLoadTask();
            // Returns at once. Success continues in loadTask_OnTaskComplete and failure in
            // loadTask_OnTaskError, both driven by the pool.
            loadTask.StartTask();
        }

        internal void ReloadMonitorAsync()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            // Reload needs a prior LoadDriverAsync to have stored both the codec info and a real
            // endpoint ID. Without them it quietly does nothing.
            if (_info == null || _epID == -1)
            {
                return;
            }

            logger.Info("Reloading monitor for {0} ({1})", CodecInformation.Name, _epID);

            //clear existing reports
            _cqrReport = new Dictionary<long, object>();
            _cqrReport[_epID] = null;
            _avsReport = new System.Collections.Generic.Dictionary<long, object>();
            _avsReport[_epID] = null;
            _configReport = new System.Collections.Generic.Dictionary<long, object>();
            _configReport[_epID] = null;
            _ncaReport = new System.Collections.Generic.Dictionary<long, object>();
            _ncaReport[_epID] = null;
            monitorErrorMessage = "";

            //call the asynchronus method
            loadTask = CreateLoadTask();
            loadTask.StartTask();
        }

        /// <summary>
        /// Disposes any existing pool before replacing it, so a reload abandons the previous load
        /// task. The pool is given LoadDriverTask as its work and the two handlers below as its
        /// completion and error callbacks.
        /// </summary>
        AsyncTaskPool CreateLoadTask()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            if (loadTask != null)
            {
                loadTask.Dispose();
            }

            loadTask = new AsyncTaskPool(LoadDriverTask, loadTask_OnTaskComplete, loadTask_OnTaskError, true);
            return loadTask;
        }

        /// <summary>
        /// Sets up and loads the codec driver
        /// </summary>
        public void LoadDriverTask()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            // Sets the server logging context to this endpoint for the thread that runs the load.
            ServerLoggingTarget.CurrentContext = this.EndpointID;

            // Moves to Loading before the credential check, so StopMonitoring can see a pending
            // load and abort it.
            monitorState = MonitorState.Loading;

            // Only null credentials are rejected, while empty strings pass through to the driver.
            // The inner exception's message becomes endpointStatusReason in ProcessLoadException.
            if (_info.UserName == null || _info.Password == null)
            {
                logger.Debug("credentials for endpoint not set. {0}", LogHelper.LogLine());
                throw new Exception("No credentials", new Exception("No Credentials"));
            }

            // The loaded driver is kept in the d3Driver field. loadTask_OnTaskComplete reads it on
            // completion to cache interfaces and subscribe to events.
            d3Driver = driverManager.LoadAndInitDriver(_info);
        }

        void loadTask_OnTaskError(object sender, EventArgs e)
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            // The pool passes the failure as the sender, so the cast relies on that convention.
            Exception exception = (Exception)sender;
            ProcessLoadException(exception);
            // Publishes an idle CQR report that carries the failure reason, so receivers see the
            // endpoint's status as well as the state change.
            SendEmptyReport();

            // signal the parent
            if (OnMonitorStateChange != null)
                OnMonitorStateChange(this);
        }


        /// <summary>
        /// Turns a load failure into state. The outer message goes to monitorErrorMessage, the
        /// inner message (or "Unknown Error" when there is none) goes to endpointStatusReason, and
        /// the state becomes LoadFailure, which IsFailed reports.
        /// </summary>
        public void ProcessLoadException(Exception exception)
        {
            logger.Warn("Unable to load driver {0} ({1}) : {2}", CodecInformation.Name, _epID, exception.Message);
            this.monitorErrorMessage = exception.Message;
            endpointStatus = EndpointStatus.Undertermined;
            endpointStatusReason = exception.InnerException != null ? exception.InnerException.Message : "Unknown Error";
            monitorState = MonitorState.LoadFailure;
        }

        void loadTask_OnTaskComplete(object sender, EventArgs e)
        {
            logger.Info("Driver load completed {0} ({1})", CodecInformation.Name, _epID);

            //remove basic interface (we don't use it potentially double registration on connection establishment)
            ICodecBasicInterface basicInterface = d3Driver.GetInterface<ICodecBasicInterface>();
            if (basicInterface != null)
            {
                basicInterface.Unregister();
                ((DriverBase)d3Driver).RemoveBasicInterface();
            }

            //get and cache local interface pointers
            _notificationInterface = d3Driver.GetInterface<ICodecNotificationInterface>();
            _feedbackInterface = d3Driver.GetInterface<ICodecFeedbackInterface>();
            _monitorInterface = d3Driver.GetInterface<ICodecDataMonitorInterface>();
            _configInterface = d3Driver.GetInterface<ICodecConfigInterface>();
            _snmpDataInterface = d3Driver.GetInterface<ICodecSnmpDataInterface>();
            _tracerouteInterface = d3Driver.GetInterface<ICodecTraceroute>();

            // Driver events feed this class's shared state from driver threads. Dispose removes
            // most of these handlers again, but only when monitoring was started.
            _notificationInterface.OnCallChange += notificationInterface_OnCallChange;
            _notificationInterface.OnPresentationChange += _notificationInterface_OnPresentationChange;
            d3Driver.OnNotification += d3Driver_OnNotification;
            _notificationInterface.OnSignInChange += NotificationInterfaceOnOnSignInChange;

            _notificationInterface.OnVideoInfoChange += NotificationInterfaceOnVideoInfoChange;
            _notificationInterface.OnMicMuteChange += NotificationInterfaceOnMicMuteChange;


            // Loaded rather than Monitoring, so the retrieval below gathers no call details. When
            // no call is connected the counters are zero, which makes it publish an idle CQR
            // report straight away.
            monitorState = MonitorState.Loaded;
            endpointStatus = EndpointStatus.LoadedAndIdle;

            // do a single retrieval 
            ExecuteDataMonitor();

            if (OnMonitorStateChange != null)
            {
                OnMonitorStateChange(this);
            }
        }


        /// <summary>
        /// Copies identification fields from the driver's variable map into the given CodecInfo and
        /// returns that same instance. Missing keys become empty strings. For example, sipReg "a",
        /// h323Reg missing and e164Reg "c" give the registration string "a//c".
        /// </summary>
        public CodecInfo TransferCodecInfo(CodecInfo codecInfo, Dictionary<string, object> driverVariables)
        {
            logger.Trace("{0} started. Parameters: codecInfo: (empty - {1}), driverVariables: (empty - {2})", LogHelper.LogMethod(), codecInfo == null, driverVariables == null);
            codecInfo.ProductId = QueryVariable("ProductId", driverVariables);
            codecInfo.Model = QueryVariable("Model", driverVariables);
            codecInfo.FirmwareVersion = QueryVariable("FirmwareVersion", driverVariables);
            codecInfo.SystemId = QueryVariable("SystemId", driverVariables);
            codecInfo.SerialNumber = QueryVariable("SerialNumber", driverVariables);
            codecInfo.CodecType = QueryVariable("CodecType", driverVariables);
            codecInfo.CodecSubType = QueryVariable("CodecSubType", driverVariables);

            string regSipValue = QueryVariable("sipReg", driverVariables);
            string regH323Value = QueryVariable("h323Reg", driverVariables);
            string regE164Value = QueryVariable("e164Reg", driverVariables);

            codecInfo.RegistrationInfo = string.Format("{0}/{1}/{2}", regSipValue, regH323Value, regE164Value);

            // MaxNumCalls defaults to 1 when absent or empty. A non-numeric value makes
            // Convert.ToInt32 throw FormatException out of this method.
            string value = QueryVariable("MaxNumCalls", driverVariables);
            if (!string.IsNullOrEmpty(value))
            {
                codecInfo.MaxNumCalls = Convert.ToInt32(value);
            }
            else //default
            {
                codecInfo.MaxNumCalls = 1;
            }

            // ApiVersion is left as it was when the variable is absent, unlike MaxNumCalls, which
            // always gets a value.
            value = QueryVariable("ApiVersion", driverVariables);
            if (!string.IsNullOrEmpty(value))
            {
                codecInfo.ApiVersion = Convert.ToInt32(value);
            }
            return codecInfo;
        }

        /// <summary>
        /// Returns "" for a missing key. A present value is cast directly, so a non-string object
        /// throws InvalidCastException and a stored null comes back as null.
        /// </summary>
        internal string QueryVariable(string key, Dictionary<string, object> driverVariables)
        {
            logger.Trace("{0} started. Parameters: key: ({1}), driverVariables: (empty - {2})", LogHelper.LogMethod(), key, driverVariables == null);
            object instance;

            if (driverVariables.TryGetValue(key, out instance))
            {
                return (string)instance;
            }

            return "";
        }
        #endregion

        #region Monitoring

        /// <summary>
        /// Starts the polling thread and then runs the initial configuration, video and feedback
        /// queries on the calling thread. The caller stays blocked for at least the two-second
        /// sleep below.
        /// </summary>
        public void StartMonitoring()
        {
            logger.Info("Starting monitor for: {0} ({1})", _info.Name, _epID);  //3.4.4 - promoting to info while we track down incorrect data

            //after a prolonged offline state, start all 
            //condition checks as now and reset failure counters
            _lastCommandActivityTime = System.DateTime.Now;
            _lastFeedbackActivityTime = System.DateTime.Now;
            _lastForceFeedbackTime = System.DateTime.Now;
            _lastMonitorTime = System.DateTime.Now;
            _lastAVStatusTime = System.DateTime.Now;
            _lastSparkStatusTime = System.DateTime.Now;
            // Zeroing both counters restarts DataFailureRate and makes the first data retrieval
            // publish, because an unchanged zero counter counts as a change.
            _numCallDetailRequestsMade = 0;
            _dataErrorCount = 0;
           
            monitorState = MonitorState.Monitoring;

            monitorStartTime = System.DateTime.Now;
            // The task has no completion callback. An exception that escapes MonitorThread arrives
            // at monitorTask_OnTaskError, which sets ConnectionLost.
            monitorTask = new AsyncTask(MonitorThread, null, monitorTask_OnTaskError, EndpointID, true);

            monitorTask.StartTask();
            // Blocks the caller for two seconds between starting the thread and sending the
            // initial queries.
            System.Threading.Thread.Sleep(2000);

            try
            {
                // Any failure in these three calls marks the connection lost and records the
                // message. The polling thread keeps running, so a later success notification can
                // restore Monitoring.
                QueryConfiguration();
                _configInterface.QueryVideoInfo(OnQueryVideoInfo);
                _feedbackInterface.ForceFeedback();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error starting monitor: {0} ({1}).", _info.Name, _epID);
                monitorState = MonitorState.ConnectionLost;
                monitorErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Stops collection and publishes a final CQR report. Passing false keeps the polling
        /// thread alive, which Dispose uses because it ends the thread itself later.
        /// </summary>
        public void StopMonitoring(bool exitThread = true)
        {
            try
            {
                logger.Info("Stopping monitor for: {0} ({1})", _info.Name, _epID);

                // if the interface object is valid clear it's cache objects
                if (_monitorInterface != null)
                {
                    // The argument -1 is also used by the call-change handler when all call
                    // activity ends. Single call IDs are cleared when those calls disappear.
                    _monitorInterface.Clear(-1);
                }

                // Only a load that is still in progress is aborted. A completed or failed load
                // task is left alone.
                if (monitorState == MonitorState.Loading && loadTask.isTaskPending() == true)
                {
                    loadTask.AbortTask();
                }

                // Set before the retrieval below, so IsMonitoring is false and
                // GetEndpointCallDetails gathers nothing. The final report therefore carries no
                // call entries.
                monitorState = MonitorState.Stopped;

                if (_monitorInterface == null)
                {
                    // Without a monitor interface the driver never finished loading, so an idle
                    // report is sent instead of attempting a retrieval.
                    SendEmptyReport();
                }
                else
                {
                    // perform a synchronous data retrieval (if data available was signaled, this
                    // notification was sent before the driver could respond, thus causing the call
                    // data to be reported as valid).
                    ExecuteDataMonitor();
                }
            }
            finally
            {
                // In the finally block, so owners are told and the thread is signalled even if
                // logging or the retrieval throws. That exception still propagates to the caller
                // afterwards.
                if (OnMonitorStateChange != null)
                {
                    OnMonitorStateChange(this);
                }

                // signal the monitor to exit its thread
                if (exitThread == true)
                {
                    // The flag is set before the trigger. The loop reads the flag at the top of
                    // its next pass, so the thread ends within about one 100 ms sleep after its
                    // current work.
                    bExitThread = true;
                    SignalDataMonitor();
                }
            }
        }


        /// <summary>
        /// Polling loop that runs on the monitor task about every 100 ms until bExitThread is set.
        /// It needs _monitorInterface to be non-null when it starts, because its Parent is cast to
        /// the driver type here. The local d3Driver hides the field of the same name.
        /// </summary>
        internal void MonitorThread()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            _threadID = Thread.CurrentThread.ManagedThreadId;
            
            D3CodecDriver d3Driver = (D3CodecDriver)_monitorInterface.Parent;
            ServerLoggingTarget.CurrentContext = this.EndpointID;
            try
            {
                // Starts at the passive rate. The call-change handler switches to the active rate
                // when calls appear.
                this._currentPollingInterval = this._passivePollingInterval;
                while (bExitThread == false)
                {    //Check the feedback & command channel - Esp. command channel since if we 
                    //don't have activity this is not checked but out of the loop.
                    if (IsMonitoring() == true && _monitorInterface != null)
                    {
                        // Example: with the last activity at 10:00:00, the ping runs on the first
                        // pass after 10:00:20.
                        if (_lastCommandActivityTime.AddMilliseconds(PingInterval) < System.DateTime.Now)
                        {
                            // The timestamp is updated before the ping, so a failing ping is
                            // retried after another 20 seconds instead of on every 100 ms pass.
                            _lastCommandActivityTime = System.DateTime.Now;

                            try
                            {
                                XstCommandChannelProtocol defaultProtocol = d3Driver.DriverDefinition.GetDefaultConnectionProtocol();
                                if (d3Driver.commandChannel.ContainsKey(defaultProtocol))
                                {
                                    // With this capability the calls are polled and fed through
                                    // the same handler as driver notifications. That keeps
                                    // _callStatusInfo current and also refreshes the feedback
                                    // timestamp.
                                    if (d3Driver.HasCapability(Capability.XstCommandMonitorPoll))
                                    {
                                        //only loop here - XStatus monitor update did not signal
                                        CallStatsEntry[] calls = _monitorInterface.PollCalls();
                                        notificationInterface_OnCallChange(calls.ToList());
                                    }
                                    else
                                    {
                                        _monitorInterface.PingCommandChannel();
                                    }
                                }
                            }
                            catch (Exception cce)
                            {
                                logger.Error(cce, "ConnectionLost for Command Channel.");
                                // A ping failure is turned into the same ConnectionLost failure
                                // notification the driver would send. The exception acts as the
                                // sender, so the channel label in that handler comes from the
                                // exception's text.
                                NotificationEventArgs e = new NotificationEventArgs("ConnectionLost", NotificationType.Failure, true);

                                d3Driver_OnNotification(cce, e);
                            }
                        }

                        if (_lastFeedbackActivityTime.AddMilliseconds(PingInterval) < System.DateTime.Now)
                        {
                            _lastFeedbackActivityTime = System.DateTime.Now;
                            try
                            {
                                _monitorInterface.PingFeedbackChannel();
                            }
                            catch (Exception fce)
                            {
                                logger.Error(fce, "ConnectionLost for Feedback Channel.");
                                NotificationEventArgs e = new NotificationEventArgs("ConnectionLost", NotificationType.Failure, true);

                                d3Driver_OnNotification(fce, e);
                            }
                        }
                    }

                    //normal process
                    if (this.monitorTrigger == true || _lastMonitorTime.AddMilliseconds(this._currentPollingInterval) < System.DateTime.Now)
                    {
                        ExecuteDataMonitor();
                        _lastMonitorTime = System.DateTime.Now;
                        this.monitorTrigger = false;
                    }

                    // Every passive interval, the stored AVS snapshot gets a fresh SNMP uptime and
                    // is republished. The video and audio fields stay as they were until
                    // SendAVSReport builds a new snapshot.
                    if (_lastAVStatusTime.AddMilliseconds(this._passivePollingInterval) < System.DateTime.Now)
                    {
                        if (this._avsReport.Count > 0)
                        {
                            foreach (KeyValuePair<long, object> e in _avsReport)
                            {
                                if (e.Value != null)
                                {
                                    ((EndpointSnapshotAVS)e.Value).sysUpTime = GetSysUpTime();
                                }
                            }

                            if (OnMonitorData != null)
                            {
                                OnMonitorData(_avsReport);
                            }
                        }

                        _lastAVStatusTime = System.DateTime.Now;

                    }

                    // The channel indexer below requires the default protocol's channel to exist.
                    // An exception here is not caught inside the loop, so it ends the thread
                    // through the outer catch.
                    if (d3Driver.HasCapability(Capability.CollectSparkStatus) && _lastSparkStatusTime.AddMilliseconds(this._sparkPollingInterval) < System.DateTime.Now)
                    {
                        var ncaReport = GetNewNcaReport();
                        GetEndpointNonCallDetails(d3Driver.commandChannel[d3Driver.DriverDefinition.GetDefaultConnectionProtocol()], ncaReport);
                        // A snapshot without updates leaves the previous one (or the null
                        // placeholder) stored, and that older value is still republished below.
                        if (ncaReport.HasUpdates)
                        {
                            this._ncaReport[_epID] = ncaReport;
                        }

                        if (OnMonitorData != null && _ncaReport.Count > 0)
                        {
                            OnMonitorData(this._ncaReport);
                        }

                        _lastSparkStatusTime = System.DateTime.Now;
                    }
                    // Sets the resolution of every timer check above. Triggers and the exit flag
                    // are seen within about 100 ms.
                    Thread.Sleep(100);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Exception in MonitorThread() {0}", EndpointID);
                // Rethrown so the failure reaches the task wrapper, whose error handler here is
                // monitorTask_OnTaskError.
                throw;
            }
            finally
            {
                logger.Debug("Monitor thread terminated ({0}). {1}", _epID, LogHelper.LogLine());
            }
        }

        /// <summary>
        /// Reads the uptime from the first element of the SNMP result. A null result, a result that
        /// is not an object array, or an empty array all give an empty string.
        /// </summary>
        private string GetSysUpTime()
        {
            string returnValue = string.Empty;
            var deviceStatus = _snmpDataInterface.SendSnmpCommand("SnmpSysUpTime") as object[];
            
            if (deviceStatus != null && deviceStatus.Length > 0)
            {

                returnValue = ((DeviceStatus)deviceStatus[0]).SysUpTime;
            }

            return returnValue;
        }

        /// <summary>
        /// Queries configuration on every protocol listed in the driver definition, not only
        /// connected ones. When the lookup fields are set, each config also gets a switch-port
        /// link. Each result is published as a config report.
        /// </summary>
        public void QueryConfiguration()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            IXstCodec driverDefinition = ((D3CodecDriver)this._configInterface.Parent).DriverDefinition;
            foreach (XstCommandChannelProtocol protocol in driverDefinition.CommandChannel.Select(ch => ch.protocol))
            {
                JObject config = this._configInterface.QueryConfiguration(protocol);
                if (config != null)
                {
                    //Add link to solarwinds specific switch port in the network endpoint details page.
                    string deviceIP = "Unknown";
                    string deviceName = "Unknown";
                    try
                    {
                        if (!string.IsNullOrEmpty(this.solarwindsUrl) && !string.IsNullOrEmpty(this.solarwindsUsername) && !string.IsNullOrEmpty(this.solarwindsPassword))
                        {

                            // A config without a "dp" object makes the second indexer throw. The
                            // catch below logs it, skips the link and still publishes the report.
                            deviceIP = (string)config["dp"]["primaryMgmtAddress"];
                            deviceName = (string)config["dp"]["portId"];

                            if (!string.IsNullOrEmpty(deviceIP) && !string.IsNullOrEmpty(deviceName))
                            {
                                string solarwindsQueryTemplate = "SELECT i.DetailsUrl FROM Orion.NPM.Interfaces i WHERE i.Node.IPAddress = '{0}' and i.InterfaceName= '{1}'";
                                // Single quotes are doubled before being placed in the quoted
                                // query values. For example, a port name of a'b becomes a''b
                                // inside the query.
                                string solarwindsQuery = string.Format(solarwindsQueryTemplate, deviceIP.Replace("'", "''"), deviceName.Replace("'", "''"));
                                SolarwindsInfoService solarwindsSvc = new SolarwindsInfoService(this.solarwindsUrl, this.solarwindsUsername, this.solarwindsPassword);
                                List<string> deviceList = solarwindsSvc.DeviceQuery(solarwindsQuery);
                                // When several interfaces match, only the first returned URL is
                                // stored as solarwindsLink.
                                if (deviceList.Count > 0)
                                {
                                    //take the first one
                                    config["solarwindsLink"] = deviceList[0];
                                    logger.Debug("Endpoint {0} solarwindsLink={1}", _epID, config["solarwindsLink"]);
                                }
                                else
                                {
                                    logger.Warn("Endpoint {0} {1} {2} solarwinds deviceList.Count is {3} so we cannot add a solarwindsLink. Query was {4}.",
                                        _epID, deviceIP, deviceName, deviceList.Count, solarwindsQuery);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Error adding solarwindsLink for deviceIP:{0}, deviceName:{1} - {2}.",
                            deviceIP, deviceName, ex.Message);
                    }

                    EndpointSnapshotConfig report = new EndpointSnapshotConfig();
                    report.id = _epID;
                    report.status = endpointStatus.ToString();
                    report.config = config;

                    //Update the report to qm
                    if (OnMonitorData != null)
                    {
                        // The map holds one entry, so with several protocols each config
                        // overwrites the last, and each is published in turn. The map is updated
                        // only when there is a subscriber.
                        this._configReport[_epID] = report;
                        OnMonitorData(this._configReport);
                    }
                }
            }
        }

        /// <summary>
        /// Runs one CQR retrieval per connected protocol channel. A call that overlaps a running
        /// retrieval is dropped rather than waiting.
        /// </summary>
        void ExecuteDataMonitor()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            lock (_dataRequestLock)
            {
                if (this.bDataRequestPending == true)
                {
                    logger.Warn("ExecuteDataMonitor:  warning data request still pending");
                    return;
                }

                // Counts as command-channel activity, which postpones the next command ping by the
                // full interval.
                _lastCommandActivityTime = DateTime.Now;
                this.bDataRequestPending = true;
            }
            try
            {
                D3CodecDriver d3Driver = (D3CodecDriver)_monitorInterface.Parent;
                foreach (XstCommandChannelProtocol protocol in d3Driver.DriverDefinition.CommandChannel.Select(ch => ch.protocol))
                {
                    if (d3Driver.commandChannel.ContainsKey(protocol))
                    {
                        ExecuteDataMonitorForSingleConnection(d3Driver.commandChannel[protocol]);
                    }
                }
            }
            finally
            {
                // Cleared in finally so an exception from a channel does not leave every later
                // retrieval rejected as pending.
                this.bDataRequestPending = false;
            }
        }

        /// <summary>
        /// Builds and possibly publishes one CQR report. When idle, the counters are zeroed and
        /// every run publishes. When in a call, it publishes only if at least one per-call request
        /// was made. For example, a counter of 6 before and 7 after publishes, while a counter left
        /// unchanged at 6 does not.
        /// </summary>
        private void ExecuteDataMonitorForSingleConnection(ID3CommandChannel commandChannel)
        {
            EndpointSnapshotCQR report = GetNewReport();
            long lastCalldetailRequestsMade = _numCallDetailRequestsMade;
            // Per-call gathering only happens while at least one call is connected according to
            // _statusdata.
            if (IsInCall() == true)
            {
                GetEndpointCallDetails(commandChannel, report);

                // Checked again because a call-change notification on another thread can end the
                // call during retrieval. In that case the gathered data is discarded, an empty
                // report is built, and the zeroed counters force it to be published.
                if (IsInCall() == false)
                {
                    report = GetNewReport();
                    _numCallDetailRequestsMade = 0;
                    _dataErrorCount = 0;
                }

            }
            else
            {
                _numCallDetailRequestsMade = 0;   
                _dataErrorCount = 0;
            }
            //only send a new report if the call info counter changed or we are initiailizing this monitor for the first time
            if (OnMonitorData != null)
            {
                if ((lastCalldetailRequestsMade != _numCallDetailRequestsMade) || (_numCallDetailRequestsMade == 0))
                {
                    this._cqrReport[_epID] = report;
                    OnMonitorData(this._cqrReport);
                }

            }
        }

        /// <summary>
        /// Fills the snapshot with one Call per in-call entry. The lock on this is shared with the
        /// call-change handler's updates to _callDataRequests. The first failed retrieval clears
        /// every call gathered so far and stops the loop, so a snapshot holds either all in-call
        /// entries that have counters or none.
        /// </summary>
        void GetEndpointCallDetails(ID3CommandChannel commandChannel, EndpointSnapshotCQR cqrEndpointSnapshot)
        {
            logger.Trace("{0} started. Parameters: endpointSnapshot: (empty - {1})", LogHelper.LogMethod(), cqrEndpointSnapshot == null);

            //get a snapshot of the current call stats
            int callIndex = 0;

            lock (this)
            {
                if (IsMonitoring() && d3Driver.HasCapability(Capability.XstMonitorCall))
                {
                    bool isReconnectionNeeded = false;
                    
                    // INITIALIZED serves as "no error status seen". Any other value left here
                    // after the loop triggers the refresh logic below.
                    CallStatus errorStatus = CallStatus.INITIALIZED;

                    if (IsMonitoring() && d3Driver.HasCapability(Capability.XstMonitorCall) == true)
                    {
                        foreach (CallStatsEntry callStatsEntry in _callStatusInfo)
                        {
                            if (callStatsEntry.Status == eCallStatus.InCall)
                            {
                                Tuple<long, long> dataError = null;

                                try
                                {
                                    // Calls that have no counter entry yet are logged and skipped.
                                    // The call-change handler adds the entries, so a call seen
                                    // before its counter exists gets no data on this pass.
                                    dataError = _callDataRequests[callStatsEntry.CallID];
                                }
                                catch (Exception jx) {
                                    logger.Error(jx, "No call entry  for call: {0}.", callStatsEntry.CallID);
                                    continue;
                                }
                                //request call data
                                Call monitorCall = RequestData(commandChannel, callIndex++, callStatsEntry.CallID);

                                // Background traceroute collection starts toward the lowercased,
                                // trimmed remote number on every request, before the result is
                                // checked.
                                if (d3Driver.HasCapability(Capability.XstCallTraceroute) == true)
                                {
                                    if (!String.IsNullOrEmpty(callStatsEntry.RemoteNumberStr))
                                    {
                                        _tracerouteInterface.StartBackgroundTracerouteCollection(callStatsEntry.RemoteNumberStr.ToLower().Trim());
                                    }
                                    else
                                    {
                                        logger.Warn("No alias available for the call: {0}.", callStatsEntry.CallID);
                                    }
                                }
                                // Incremented for every request, whether it succeeds or fails.
                                // This is what lets the caller see a change and publish.
                                _numCallDetailRequestsMade++;


                                //get the existing lists
                                long errorCount = dataError.Item1;
                                long requestCount = dataError.Item2;

                                //update request count for next time
                                requestCount++;
                                // The tuple holds (errors, requests). For example, (1, 3) becomes
                                // (1, 4) here, and (2, 4) below if this retrieval fails.
                                _callDataRequests[callStatsEntry.CallID] = new Tuple<long, long>(errorCount, requestCount);

                                //handle situations where we didn't get back a valid Call object
                                if( monitorCall != null && 
                                    monitorCall.CallStatus != CallStatus.CALL_STATUS_INITIALIZING && 
                                    monitorCall.CallStatus != CallStatus.CALL_STATUS_NOT_FOUND ) {

                                    monitorCall.Protocol = callStatsEntry.CallSetupProtocol;
                                    // Convert.ToInt32 on CallRate throws if the rate is not
                                    // numeric. That exception leaves this method and also
                                    // ExecuteDataMonitor.
                                    monitorCall.Bitrate = Convert.ToInt32(callStatsEntry.CallRate);
                                    monitorCall.StartTime = callStatsEntry.StartTime;

                                    if (d3Driver.HasCapability(Capability.XstCallTraceroute))
                                    {
                                        monitorCall.Traceroute = _tracerouteInterface.GetBackgroundTracerouteData(monitorCall.RemoteAddress);
                                    }
                                    else
                                    {
                                        monitorCall.Traceroute = null;
                                    }

                                    cqrEndpointSnapshot.calls.Add(monitorCall);
                                }
                                //failure conditions
                                //didn't get a valid response 
                                //display a message and clear the calls
                                else
                                {
                                    //request call count for next time
                                    errorCount++;
                                    _callDataRequests[callStatsEntry.CallID] = new Tuple<long, long>(errorCount, requestCount);
                                    _dataErrorCount++;

                                    //signal an endpoint status refresh if the failure threshold is reached
                                    if( errorCount >= CallDataRetrievalAttempts ) {

                                        bool? doesCallExist = _monitorInterface.IsCallExist(callStatsEntry.CallID);
                                        //5a. Solution: check to see if the call still exists, even if we have a 
                                        //reconnection we are going to end up at 0 calls and not be able to do.
                                        //data monitoring
                                        //5. Fix is to trigger a reconnect procedure to ensure we get out of this state
                                        if (doesCallExist.HasValue &&
                                                (doesCallExist.Value == false && doesCallExist.HasValue != false) )
                                        {
                                            isReconnectionNeeded = true;
                                        }
                                    }
                                    //alternative, 5 consecutive failed requests also indicates a problem.
                                    else if (monitorCall != null)
                                    {

                                        if (monitorCall.CallStatus == CallStatus.CALL_STATUS_INITIALIZING || 
                                            monitorCall.CallStatus == CallStatus.CALL_STATUS_NOT_FOUND )
                                        {
                                            errorStatus = monitorCall.CallStatus;
                                        }
                                        
                                    }
                                    // One failed call empties the whole snapshot and ends the
                                    // loop. Calls later in the list are not requested on this
                                    // pass.
                                    cqrEndpointSnapshot.calls.Clear();
                                    break;
                                }
                            }
                        }

                        //refresh if possibley call missed    
                        if (isReconnectionNeeded == true || errorStatus != CallStatus.INITIALIZED)
                        {

                            // Solution: 5 consecutive failed attempts
                            //we will (force a) reconnect if we keep having failed attempts gett the call status or the call was disconnected
                            //(You still need to limit the amount of time you do this and make sure you have no calls 
                            //- because otherwise, you are subject to the call status test returning 5 failures in some
                            //cleardown cases where we certainly don't want a reconnect)
                            //3. Fix - use errorStatus
                            if (System.DateTime.Now.Subtract(_lastForceFeedbackTime).TotalMinutes > 3)
                            {

                                if (errorStatus == CallStatus.CALL_STATUS_NOT_FOUND)
                                {
                                    logger.Warn("Found call that doesn't exist, forcing refresh of endpoint state...");
                                }
                                else if (errorStatus == CallStatus.CALL_STATUS_INITIALIZING)
                                {
                                    logger.Warn("Found call with disconnected status, forcing refresh of endpoint state...");
                                }
                                if (isReconnectionNeeded == true)
                                {
                                    logger.Warn("Failed to get call status within {0} attempts, forcing refresh of endpoint state...", CallDataRetrievalAttempts);
                                }
                                _lastForceFeedbackTime = System.DateTime.Now;

                                // An empty list makes the call-change handler treat every call as
                                // ended: counters are logged and removed, the counts drop to zero
                                // and polling becomes passive. This runs under lock(this), and the
                                // handler's own lock(this) blocks re-enter on the same thread,
                                // which C# monitors allow.
                                notificationInterface_OnCallChange(new List<CallStatsEntry>());
                                _notificationInterface.ResetEndpointCallsState();
                            }

                        }
                    }

                }

                // Taken from the connected-call count even when the calls list was cleared after a
                // failure.
                cqrEndpointSnapshot.numCalls = _statusdata.NumConnectedCalls;
            }
        }

        /// <summary>
        /// Fills the non-call snapshot. Head count is read only with the room-analytics capability,
        /// while presentation and touch-panel state are always read. The details interface is used
        /// without a null check.
        /// </summary>
        private void GetEndpointNonCallDetails(ID3CommandChannel commandChannel, EndpointNonCallActivity ncaEndpointSnapshot)
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            ICodecDetailsInterface details = d3Driver.GetInterface<ICodecDetailsInterface>();

            //get the head count
            if (d3Driver.HasCapability(Capability.XstStatusRoomAnalyticsPeopleCount))
            {
                ncaEndpointSnapshot.headCount = details.GetRoomAnalyticsPeopleCount(commandChannel);
            }

            //get the presenting state
            ncaEndpointSnapshot.presenting = details.GetLocalPresentationState(commandChannel);

            //get the touch panel state
            ncaEndpointSnapshot.touchPanelOn = details.GetPeripheralsTouchPanelState(commandChannel);
        }

        /// <summary>
        /// Each CQR report reflects the status and reason at the moment it is built. Later status
        /// changes do not alter reports already sent.
        /// </summary>
        EndpointSnapshotCQR GetNewReport()
        {
            return new EndpointSnapshotCQR(_epID, endpointStatus.ToString(), endpointStatusReason);
        }

        EndpointSnapshotAVS GetNewAvsReport()
        {
            return new EndpointSnapshotAVS(_epID, endpointStatus.ToString(), "");
        }

        EndpointNonCallActivity GetNewNcaReport()
        {
            return new EndpointNonCallActivity(_epID);
        }

        /// <summary>
        /// Publishes an idle CQR report only if there is a subscriber. It relies on _cqrReport
        /// having been created by a load or reload.
        /// </summary>
        void SendEmptyReport()
        {
            logger.Trace("{0} started. _epID: ({1})", LogHelper.LogMethod(), _epID);
            if (OnMonitorData != null)
            {
                // for empty reports, we just send the idle data
                this._cqrReport[_epID] = GetNewReport();
                OnMonitorData(this._cqrReport);
            }
        }

        /// <summary>
        /// Runs when MonitorThread ends with an exception. The polling thread is gone at this
        /// point, but the state becomes ConnectionLost, so a later success notification would still
        /// move it back to Monitoring.
        /// </summary>
        void monitorTask_OnTaskError(object sender, EventArgs e)
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            Exception exception = (Exception)sender;
      
            logger.Error(exception, "Monitor task exited with error.");        
            monitorState = MonitorState.ConnectionLost;
            if (OnMonitorStateChange != null)
            {
                OnMonitorStateChange(this);
            }
        }

        /// <summary>
        /// Builds a whole-endpoint snapshot. It fetches from the driver only when in a call and
        /// Monitoring, and otherwise starts from an empty snapshot. It returns null when the driver
        /// returns nothing.
        /// </summary>
        public EndpointSnapshotCQR RequestData(ID3CommandChannel commandChannel)
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            EndpointSnapshotCQR monitorSnapshot;

            //Do not get any more data if we are offline or paused
            if (IsInCall() && monitorState == MonitorState.Monitoring)
            {
                //get a monitoring snapshot
                monitorSnapshot = (EndpointSnapshotCQR)_monitorInterface.RequestData();

                if (monitorSnapshot == null)
                {
                    return null;
                }
            }
            else
            {
                monitorSnapshot = new EndpointSnapshotCQR();
            }

            //copy the call data into our call objects
            List<Call> monitorCalls = new List<Call>();
            // Keeps only the snapshot calls whose id equals the string form of a known CallID,
            // which drops calls the notification interface has not reported.
            foreach (CallStatsEntry call in _callStatusInfo)
            {
                foreach (Call monitorCall in monitorSnapshot.calls)
                {
                    if (call.CallID.ToString().Equals(monitorCall.id))
                    {
                        monitorCalls.Add(monitorCall);
                    }
                }
            }
            monitorSnapshot.calls = monitorCalls;

            //agument all calls with additonal details (that monitor doesn't provide)
            monitorSnapshot.id = _epID;
            monitorSnapshot.numCalls = monitorSnapshot.calls.Count;
            monitorSnapshot.status = endpointStatus.ToString();

            foreach (Call call in monitorSnapshot.calls)
            {
                // The ids kept above are string forms of integer call IDs, so this conversion back
                // to int matches them to their entries.
                CallStatsEntry cte = FindCall(Convert.ToInt32(call.id));
                if (cte != null)
                {
                    call.name = cte.DisplayName;
                    call.RemoteAddress = cte.RemoteNumberStr;
                    call.CallType = cte.CallType;
                    call.Presentation = _presentationStatus.ToString();
                    // The loss rate is a fraction, not a percentage. For example, 5 lost out of
                    // 1000 sent gives 0.005. A value of -1 is treated as not reported and shown as
                    // 0.
                    if (call.TxVideo.PacketsLost > 0 && call.TxVideo.PacketsSent > 0)
                    {
                        call.TxVideo.PacketLossRate = (double)call.TxVideo.PacketsLost / call.TxVideo.PacketsSent;
                    }
                    else
                    {
                        if (call.TxVideo.PacketsLost == -1) call.TxVideo.PacketsLost = 0;
                        if (call.TxVideo.PacketsSent == -1) call.TxVideo.PacketsSent = 0;
                        call.TxVideo.PacketLossRate = 0;
                    }
                }
                else
                {
                    logger.Debug("WARNING: call ID reported with no call stats ({0}). {1}", _epID, LogHelper.LogLine());
                }
            }

            //return the becon report with call data augmented
            return monitorSnapshot;
        }

        /// <summary>
        /// Fetches one call's data and augments it. It returns null when the call ID is unknown
        /// locally or the driver returns nothing. The identity fields always come from the local
        /// call entry and overwrite what the driver sent.
        /// </summary>
        public Call RequestData(ID3CommandChannel commandChannel, int callIndex, int callId)
        {
            logger.Trace("{0} started. Parameters: callIndex: ({1}), callId: ({2})", LogHelper.LogMethod(), callIndex, callId);

            CallStatsEntry callStatsEntry = FindCall(callId);
            if( callStatsEntry == null ) {
                return null;
            }

            long elapsedTime;
            // Times only the driver request. A request slower than the active polling interval is
            // logged as a warning but still used.
            Stopwatch sw = new Stopwatch();
            sw.Start();

            //get a monitoring snapshot
            Call call = (Call) _monitorInterface.RequestData(callIndex, callId);
            if( call == null ) {
                return null;
            }

            elapsedTime = sw.ElapsedMilliseconds;
            if (elapsedTime > _activePollingInterval)
            {
                logger.Warn("CQR Data Monitor Timing: {0} ms ({1})", elapsedTime, _epID);
            }

            //augment call data
            call.id = callStatsEntry.CallID.ToString();
            call.name = callStatsEntry.DisplayName;
            call.RemoteAddress = callStatsEntry.RemoteNumberStr;
            call.CallType = callStatsEntry.CallType;
            call.Presentation = _presentationStatus.ToString();
            
            // Channel post-processing is skipped for not-found calls, which GetEndpointCallDetails
            // then counts as failures anyway.
            if( call.CallStatus != CallStatus.CALL_STATUS_NOT_FOUND ) {

                PostProcessChannel(call.RxAudio);
                PostProcessChannel(call.RxPresentation);
                PostProcessChannel(call.RxVideo);

                PostProcessChannel(call.TxAudio);
                PostProcessChannel(call.TxPresentation);
                PostProcessChannel(call.TxVideo);
                
            }

            return call;
        }

        /// <summary>
        /// Normalises one media channel in place. A null channel is ignored. Packet loss is
        /// recomputed only when the rate is exactly 0, separate X and Y values build a "XxY"
        /// resolution, and an empty codec becomes "Off".
        /// </summary>
        internal void PostProcessChannel( Channel channel ) {

            logger.Trace("{0} started. Parameters: channel: (empty - {1})", LogHelper.LogMethod(), channel == null);
            
            if( channel == null ) {
                return;
            }

            if (channel.PacketLossRate == 0)
            {
                channel.UpdatePacketLoss();
            }

            // Both parts must be non-empty. Otherwise the driver's Resolution value is kept, and
            // it may be one of the named formats below.
            if (!string.IsNullOrEmpty(channel.ResolutionX) && !string.IsNullOrEmpty(channel.ResolutionY))
            {
                channel.Resolution = string.Format("{0}x{1}", channel.ResolutionX, channel.ResolutionY);  
            }
 
            // Known format names are replaced with width-by-height strings. Any other value,
            // including one built just above, is left unchanged.
            switch (channel.Resolution)
            {
                case "SQCIF":  //128x96
                    channel.Resolution = "128×96";
                    break;
                case "QCIF":
                    channel.Resolution = "176×144";
                    break;
                case "SCIF":
                    channel.Resolution = "256x192";
                    break;
                case "SIF":
                    channel.Resolution = "352×288";
                    break;
                case "4SIF":
                    channel.Resolution = "704x480";
                    break;
                case "4CIF":
                    channel.Resolution = "704×576";
                    break;
                case "16CIF":
                    channel.Resolution = "1408×1152";
                    break;
                case "DCIF":
                    channel.Resolution = "528×384";
                    break;
            }

            if (string.IsNullOrEmpty(channel.Codec))
            {
                channel.Codec = "Off";
            }
        }


        #endregion


        /// <summary>
        /// Only sets the flag, so the work runs on the polling thread at its next pass. After
        /// bExitThread is set, the flag is never acted on.
        /// </summary>
        private void SignalDataMonitor()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            this.monitorTrigger = true;
        }

        /// <summary>
        /// Linear search of the current call list. It returns the first entry with a matching ID,
        /// or null when there is none.
        /// </summary>
        CallStatsEntry FindCall(int callID)
        {
            logger.Trace("{0} started. Parameters: callID: ({1})", LogHelper.LogMethod(), callID);

            //match TPAPI call ID with local call ID
            foreach (CallStatsEntry stats in _callStatusInfo)
            {
                if (stats.CallID == callID)
                {
                    return stats;
                }
            }
            return null;
        }

        /// <summary>
        /// Callback for the initial video query and for video-change notifications. It caches the
        /// info and immediately publishes a complete new AVS snapshot.
        /// </summary>
        public void OnQueryVideoInfo(VideoInfo vinfo)
        {
            logger.Trace("{0} started. Parameters: vinfo: (empty - {1})", LogHelper.LogMethod(), vinfo == null);

            this._vinfo = vinfo;
            this.SendAVSReport();
        }

        /// <summary>
        /// Builds a fresh AVS snapshot from cached video info, audio info with the latest mute flag
        /// (only with the audio capability), SNMP uptime and network duplex for the default
        /// protocol. It is stored and published only when there is a subscriber.
        /// </summary>
        private void SendAVSReport()
        {

            IXstCodec driverDefinition = ((D3CodecDriver)this._monitorInterface.Parent).DriverDefinition;
            string NetworkDuplex = this._configInterface.GetNetworkDuplex(driverDefinition.GetDefaultConnectionProtocol());

            EndpointSnapshotAVS avsEndpointSnapshot = GetNewAvsReport();


            avsEndpointSnapshot.videoStatus = _vinfo;

            if (d3Driver.HasCapability(Capability.QueryAudioStatus) == true)
            {
                avsEndpointSnapshot.audioStatus = _monitorInterface.GetAudioInfo();
                // The mute value is the last one set by the mute notification, and it is false
                // until the first such notification.
                avsEndpointSnapshot.audioStatus.MicrophoneMuteStatus = isMicrophoneMuted;
            }

            avsEndpointSnapshot.sysUpTime = GetSysUpTime();

            avsEndpointSnapshot.duplexConfiguration = NetworkDuplex;

            if (OnMonitorData != null)
            {
                _avsReport[_epID] = avsEndpointSnapshot;
                OnMonitorData(_avsReport);
            }

        }

        /// <summary>
        /// Handles connection health from all driver channels. The sender's text picks a channel
        /// label that is used only in log messages. Failures move the monitor to ConnectionLost
        /// once, and successes restore Monitoring only from ConnectionLost.
        /// </summary>
        void d3Driver_OnNotification(object sender, NotificationEventArgs e)
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            // determine the specific channel this notification is coming from
            string channel = "Unknown channel";
            if (sender.ToString().Contains("D3Feedback"))
            {
                channel = "feedback";
            }
            if (sender.ToString().Contains("D3PollingFeedback"))
            {
                channel = "feedback polling";
            }
            else if (sender.ToString().Contains("D3Command"))
            {
                channel = "command";
            }

            // handle connection lost 
            if (e.IsError)
            {
                if (e.GetNotificationType() == NotificationType.Failure)
                {
                    //there is only one event we have to handle but there could be multiple connections so only
                    //process if this event hasn't been reported via a different channel as lost
                    //(or we haven't already processed this event).
                    if (monitorState == MonitorState.ConnectionLost)
                    {
                        return;
                    }

                    logger.Debug("OnNotification: ConnectionLost for {0} ({1}). {2}", channel, _epID, LogHelper.LogLine());
                    this.monitorState = MonitorState.ConnectionLost;

                    if (_errorNotification == false)
                    {        
                        elapsedDisconnectTime = DateTime.Now;
                        // in case any call detail data was cached, clear it;
                        ExecuteDataMonitor();
                        if (OnMonitorStateChange != null)
                        {
                            OnMonitorStateChange(this);
                        }
                        _errorNotification = true;
                        return;
                    }
                }
            }
            else if (e.GetNotificationType() == NotificationType.Success)
            {
                //reset the comand channel activity time
                if (sender.ToString().Contains("D3Feedback"))
                {
                    // A success refreshes the matching channel timestamp, which postpones that
                    // channel's next ping.
                    _lastFeedbackActivityTime = System.DateTime.Now;
                }

                else if (sender.ToString().Contains("D3Command"))
                {
                    _lastCommandActivityTime = System.DateTime.Now;
                }

                elapsedDisconnectTime = System.DateTime.MinValue;
                logger.Debug("OnNotification: ConnectionEstablished for {0} ({1}). {2}", channel, _epID, LogHelper.LogLine());

                // Success notifications while Stopped, Loaded or Loading do not change the state.
                // Only a lost connection goes back to Monitoring. endpointStatus becomes idle
                // until the next call change sets it again.
                if (IsConnectionLost() == true)
                {
                    monitorState = MonitorState.Monitoring;
                    endpointStatus = EndpointStatus.LoadedAndIdle;
                    //we need an impacted variable here
                    if (_errorNotification == true)
                    {
                        if (OnMonitorStateChange != null)
                        {
                            OnMonitorStateChange(this);
                        }
                        _errorNotification = false;
                    }
                }
            }
        }


        /// <summary>
        /// Receives the complete current call list. It finds calls that disappeared, replaces the
        /// cached list with the given list object itself, recounts states, records history for
        /// in-call entries, retires the counters of ended calls and picks the polling rate. When
        /// the connected count changed, it triggers a data retrieval and an AVS report.
        /// </summary>
        void notificationInterface_OnCallChange(List<CallStatsEntry> newCallinfo)
        {
            logger.Trace("{0} started. Parameters: newCallinfo: (empty - {1}, empty - {2})", LogHelper.LogMethod(), newCallinfo == null, newCallinfo == null);
            //reset the comand channel activity time
            _lastFeedbackActivityTime = System.DateTime.Now;
            
            List<CallStatsEntry> callsToBeRemoved = new List<CallStatsEntry>();

            //disconnect any call that's not in the info list anymore
            foreach (CallStatsEntry cs in _callStatusInfo)
            {
                // A call is kept only if its ID still appears in the new list. Changes in status,
                // name or other fields do not count as removal.
                bool removeCall = true;
                foreach (CallStatsEntry nci in newCallinfo)
                {
                    if (cs.CallID == nci.CallID)
                    {
                        removeCall = false;
                        break;
                    }
                }

                if (removeCall)
                {
                    callsToBeRemoved.Add(cs);
                }
            }

            _callStatusInfo = newCallinfo;

            //get a snapshot of the current call stats
            int preChangeCounter = _statusdata.NumConnectedCalls;
            _statusdata.NumConnectedCalls = 0;
            _statusdata.NumAlerting = 0;
            _statusdata.NumIncoming = 0;

            foreach (CallStatsEntry stats in _callStatusInfo)
            {
                //whenever we are Incall
                if (stats.Status == eCallStatus.InCall)
                {
                    _statusdata.NumConnectedCalls++;
                }

                else if (stats.Status == eCallStatus.Alerting)
                {
                    _statusdata.NumAlerting++;
                }
                else if (stats.Status == eCallStatus.Incoming)
                {
                    _statusdata.NumIncoming++;
                }

                if (stats.Status == eCallStatus.InCall)
                {
                    // attempt to update start time from XOS (overriding start time from endpoint)

                    RecentCallEntry call = OnQueryCallHistory(this, stats.CallID);
                    if (call == null)
                    {
                        // XOS start time does not exist (this could happen if database was cleaned up)
                        logger.Info("callinfo: EndPoint: ({0})  - InCall: {1}, {2}", _epID, stats.CallID, stats.RemoteNumberStr);
                    }
                    else
                    {
                        stats.StartTime = call.StartTime;
                    }

                    lock (this)
                    {
                        // A counter starts at (0, 0) the first time a call is seen in call. Calls
                        // that never reach InCall get no counter and are skipped by
                        // GetEndpointCallDetails.
                        if (_callDataRequests.ContainsKey(stats.CallID) == false)
                        {
                            _callDataRequests.Add(stats.CallID, new Tuple<long, long>(0, 0));
                        }
                    }
                    OnSaveCallHistory(this, CreateRecentCallEntry(stats));
                }
            }

            //clear all monitor calls objects that we no longer need
            //and remove from the failure counter
            foreach (CallStatsEntry entry in callsToBeRemoved)
            {
                _monitorInterface.Clear(entry.CallID);

                //report on what this entry's performance was
                lock (this)
                {
                    if (_callDataRequests.ContainsKey(entry.CallID) == true)
                    {
                        Tuple<long, long> dataError = _callDataRequests[entry.CallID];

                        //get the existing lists
                        long errorCount = dataError.Item1;
                        long requestCount = dataError.Item2;

                        double errorRate = 0;
                        if (requestCount != 0)
                        {
                            // Logged as a percentage. For example, 2 errors over 40 requests logs
                            // 5.0, and a call with no requests logs 0.0.
                            errorRate = (double)errorCount / requestCount;
                        
                        }
                        logger.Info("callinfo: EndPoint: ({0})  - EndCall: {1} - error rate {2:0.0}", _epID, entry.CallID, (100.0 * errorRate));   
                        _callDataRequests.Remove(entry.CallID);
                    }
                }
            }

            //set the active polling status
            if (isEndpointActive() == false)
            {
                _currentPollingInterval = _passivePollingInterval;
                endpointStatus = EndpointStatus.LoadedAndIdle;
                //clear cache
                _monitorInterface.Clear(-1);
            }
            else
            {
                _currentPollingInterval = _activePollingInterval;
                endpointStatus = EndpointStatus.InCall;
            }

            logger.Info("callinfo: EndPoint: {0}  - OnCallStatusChanged - Connected: {1}, Alerting: {2}, Incoming: {3}, ({4})",
                _info.Name, _statusdata.NumConnectedCalls, _statusdata.NumAlerting, _statusdata.NumIncoming, _epID);

            //if no call counts still changed then there is no new data available
            if (preChangeCounter != _statusdata.NumConnectedCalls)
            {
                SignalDataMonitor();
                this.SendAVSReport();
            }
        }

        /// <summary>
        /// Stores the new presentation state for later Call objects and asks for an immediate
        /// retrieval so the change shows up quickly.
        /// </summary>
        void _notificationInterface_OnPresentationChange(PresentationStatus item)
        {
            logger.Trace("{0} started. Parameters: item: ({1})", LogHelper.LogMethod(), item.ToString());

            //reset the comand channel activity time
            _lastFeedbackActivityTime = System.DateTime.Now;

            //track the presentation status for a quicker response
            _presentationStatus = item;
            logger.Debug("Presentation change: {0} ({1}). {2}", _presentationStatus.ToString(), _epID, LogHelper.LogLine());

            SignalDataMonitor();
        }

        /// <summary>
        /// Only stores and logs the sign-in state.
        /// </summary>
        void NotificationInterfaceOnOnSignInChange(bool item)
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            _endpointSignedIn = item;
            logger.Debug("Sign in change: {0} ({1}). {2}", _endpointSignedIn.ToString(), _epID, LogHelper.LogLine());
        }

        /// <summary>
        /// Maps call stats to a history entry. StartTime is copied only when it has been set, and
        /// otherwise RecentCallEntry's own default stays.
        /// </summary>
        internal RecentCallEntry CreateRecentCallEntry(CallStatsEntry stats)
        {
            logger.Trace("{0} started. Parameters: stats: (empty - {1})", LogHelper.LogMethod(), stats == null);

            RecentCallEntry newCall = new RecentCallEntry();
            newCall.CallId = stats.CallID;
            newCall.DisplayName = stats.DisplayName;
            newCall.Number = stats.RemoteNumberStr;
            // The duration is taken as it is when the entry is created, which is usually at the
            // start of the call.
            newCall.Duration = stats.Duration; // Duration typically will be 0 at time of call
            if (stats.StartTime != DateTime.MinValue)
                newCall.StartTime = stats.StartTime;
            return newCall;
        }

        private void NotificationInterfaceOnVideoInfoChange(VideoInfo vinfo)
        {
            logger.Trace("{0} started. Parameters: vinfo: (empty - {1})", LogHelper.LogMethod(), vinfo == null);

            this.OnQueryVideoInfo(vinfo);
        }



/// <summary>
/// Latest microphone mute state. The handler's parameter has the same name, so the handler writes
/// through this.
/// </summary>
private bool isMicrophoneMuted = false;
        /// <summary>
        /// Stores the new mute state and rebuilds the whole AVS report so receivers see the change
        /// at once.
        /// </summary>
        void NotificationInterfaceOnMicMuteChange(bool isMicrophoneMuted)
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            this.isMicrophoneMuted = isMicrophoneMuted;
            logger.Debug("Microphone muted state change: {0} ({1}). {2}", isMicrophoneMuted, _epID, LogHelper.LogLine());

            SendAVSReport();
        }


        #region Utility Methods

        /// <summary>
        /// True when any call is connected, alerting or incoming. This is the test that selects
        /// active polling and the InCall endpoint status.
        /// </summary>
        internal bool isEndpointActive()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            return (_statusdata.NumConnectedCalls + _statusdata.NumAlerting + _statusdata.NumIncoming) > 0;
        }

        /// <summary>
        /// Only connected calls count here. Alerting or incoming calls alone do not start per-call
        /// data gathering.
        /// </summary>
        internal bool IsInCall()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            return _statusdata.NumConnectedCalls > 0;
        }

        public bool IsLoaded()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            return this.monitorState == MonitorState.Loaded;
        }

        public bool IsFailed()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            return this.monitorState == MonitorState.LoadFailure;
        }

        public bool IsCreated()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            return this.monitorState == MonitorState.Created;
        }

        public bool IsConnectionLost()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            return this.monitorState == MonitorState.ConnectionLost;
        }

        public bool IsMonitoring()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            return this.monitorState == MonitorState.Monitoring;
        }

        public bool IsLoading()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            return this.monitorState == MonitorState.Loading;
        }

        /// <summary>
        /// Idle covers Removed, Stopped, Idle and Created only. Loading, Loaded, Monitoring,
        /// LoadFailure and ConnectionLost are not idle.
        /// </summary>
        public bool IsIdle()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            return this.monitorState == MonitorState.Removed ||
                   this.monitorState == MonitorState.Stopped ||
                   this.monitorState == MonitorState.Idle ||
                   this.monitorState == MonitorState.Created;
        }

        #endregion

        #region IDisposable 

        /// <summary>
        /// Tears the monitor down. It stops collection without ending the thread, publishes a final
        /// idle report, announces Removed, disposes tasks and the driver, and finally ends the
        /// thread. Exceptions inside the try block are logged and not rethrown.
        /// </summary>
        public void Dispose()
        {
            logger.Debug("Dispose monitor for: {0} ({1}). {2}", _info.Name, _epID, LogHelper.LogLine());
            try
            {
                if (bExitThread == false)
                {
                    try
                    {
                        // Passing false keeps the thread running here. The exit flag is set only
                        // at the end, after the driver has been disposed.
                        StopMonitoring(false);
                    }
                    catch (Exception stopException)
                    {
                        logger.Error(stopException, "Error stopping monitor for endpoint {0}.", EndpointID);
                    }
                }

                //We can stop all the polling 
                EndpointSnapshotCQR report = GetNewReport();

                //add it to the overall list of reports
                Dictionary<long, object> tempCqr = new Dictionary<long, object>();
                // A separate one-entry dictionary is used, so the final report does not depend on
                // _cqrReport having been created.
                tempCqr[_epID] = report;

                //Update the list of all endpoint statuses
                if (OnMonitorData != null)
                {
                    OnMonitorData(tempCqr);
                }

                monitorState = MonitorState.Removed;
                if (OnMonitorStateChange != null)
                {
                    OnMonitorStateChange(this);
                }

                //Clean all the memory
                loadTask.Dispose();

                //leave notification recipients in place, just zero all subscriptions
                this.OnMonitorStateChange = null;
                // Subscribers are cleared after the final notifications, so nothing the driver or
                // thread raises later reaches the owner.
                this.OnMonitorData = null;
                this.OnQueryCallHistory = null;
                this.OnSaveCallHistory = null;

                // The driver handlers are removed only when monitoring was started, which is what
                // creates monitorTask.
                if (monitorTask != null)
                {
                    // clear down all driver events
                    this._notificationInterface.OnCallChange -= notificationInterface_OnCallChange;
                    this._notificationInterface.OnPresentationChange -= _notificationInterface_OnPresentationChange;
                    this._notificationInterface.OnSignInChange -= NotificationInterfaceOnOnSignInChange;
                    this._notificationInterface.OnVideoInfoChange -= NotificationInterfaceOnVideoInfoChange;
                    this.d3Driver.OnNotification -= d3Driver_OnNotification;
                    //endpoint condition stuff
                    monitorTask.OnTaskError -= monitorTask_OnTaskError;
                    monitorTask.Dispose();
                }

                if (d3Driver != null)
                {
                    d3Driver.Dispose();
                    d3Driver = null;
                }

                // Set after the driver is disposed, so the thread stops at the top of its next
                // pass.
                this.bExitThread = true;
                this.SignalDataMonitor();
                driverManager.Dispose();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error while disposing monitor.");
            }
        }

        #endregion
        

        
        /// <summary>
        /// Returns true when the given hash differs from the hash of the merged definition for
        /// driverId, or when that driver or any ancestor cannot be found. For example, a chain
        /// where C has base B and B has base A is collected as [C, B, A], reversed to [A, B, C],
        /// and then A is cloned and merged with B and then C.
        /// </summary>
        public bool CheckForDriverUpdate(string driverId, string DriverHashCode)
        {
            logger.Trace("{0} started. Parameters: driverId: ({1}), DriverHashCode: ({2})", LogHelper.LogMethod(), driverId, DriverHashCode);
            

            D3CodecDriver d3Driver = (D3CodecDriver)this.d3Driver;

            DriverFactory driverFactory = DriverFactory.Instance;
            
            //get the codec version 
            string codecId = d3Driver.CodecInfo.driverID;

            //aggregate the latest driver version from all ancestors
            XstCodec targetDriver = driverFactory.FindDriver(codecId, driverId);
            logger.Trace("targetDriver: (empty - {0})", targetDriver == null);
            if (targetDriver == null)
                return true;
            
            List<string> masterHierarchy = new List<string>();
                        
            XstCodec codec = targetDriver;

            masterHierarchy.Add(codec.id);
            // Walks the baseId links up to a driver with no base. A missing ancestor counts as
            // changed and returns true at once.
            while (string.IsNullOrEmpty(codec.baseId) == false)
            {
                codec = driverFactory.FindDriver(codecId, codec.baseId);
                logger.Trace("codec: (empty - {0})", codec == null);
                if (codec == null)
                    return true;
                
                masterHierarchy.Add(codec.id);
            }

            //reverse the order: ancestor -> ... -> descendant
            masterHierarchy.Reverse();

            XstCodec baseCodec = null;
            foreach (string codecDriverId in masterHierarchy)
            {
                if (baseCodec == null)
                {
                    // The root is cloned, so the merges below work on a copy and not on the
                    // factory's stored driver.
                    baseCodec = driverFactory.FindDriver(codecId, codecDriverId).Clone();
                    logger.Trace("baseCodec: (empty - {0})", baseCodec == null);
                }
                else
                {
                    XstCodec childCodec = driverFactory.FindDriver(codecId, codecDriverId);
                    logger.Trace("childCodec: (empty - {0})", childCodec == null);

                    baseCodec = baseCodec.MergeDriver(childCodec);
                    // Each merge result takes the child's id, so the final definition carries
                    // driverId's id, as the loaded driver would.
                    baseCodec.id = childCodec.id;
                }
            }

            return DriverHashCode != baseCodec.CreateHashCode();
        }

        /// <summary>
        /// Hash of the definition the current driver was loaded with. It is the same kind of value
        /// CheckForDriverUpdate compares against. It requires a loaded driver.
        /// </summary>
        public string GetDriverHashCode()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            D3CodecDriver d3Driver = (D3CodecDriver)this.d3Driver;
                        
            return d3Driver.DriverDefinition.CreateHashCode();
        }

       
        
        private static Logger logger = LogManager.GetCurrentClassLogger();
    }
}
