/*
 * Collects the latest snapshots for each endpoint and turns them into JSON log entries sent
 * through the shared ServiceWrapper. AddStatus queues at most one snapshot of each known type per
 * endpoint and replaces older ones. DoReporting is called repeatedly by the owner and uses the
 * elapsed time and the queue to decide whether to call SendStatus. SendStatus groups the queued
 * items by type, writes config entries per endpoint and real-time entries in batches, then empties
 * the queue. Nothing is sent until StartReporting sets the flag, and _lastActivityTime drives both
 * interval checks.
 */
using System;
using System.Collections.Generic;
using Sellano.Common;
using System.Timers;
using Sellano.vMonitor.VCR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sellano.Codec;
using System.Linq;

namespace Sellano.vMonitor
{
    class ReportingManager : IDisposable
    {
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Every CreateLogEntry call uses these settings, so fields set to null by removeBetaFields
        /// are dropped from the serialized report rather than written as null.
        /// </summary>
        readonly JsonSerializerSettings _jsonSerializerSettings;

        /// <summary>
        /// Set at construction and after every SendStatus; both interval checks in DoReporting
        /// measure from it.
        /// </summary>
        internal DateTime _lastActivityTime;
        /// <summary>
        /// This and _maxInterval are milliseconds, added to _lastActivityTime in DoReporting.
        /// </summary>
        internal int _minInterval;
        internal int _maxInterval;
        internal bool _betaEnabled;
        /// <summary>
        /// Keyed by endpoint id; each list holds that endpoint's snapshots waiting to be sent, at
        /// most one of each recognised snapshot type.
        /// </summary>
        internal Dictionary<long, List<object>> _incomingQue;
        internal ServiceWrapper _service;

        // Flag to start data collection Thread.
        internal bool bStartReporting;

        #region Constructor/Destructor

        public ReportingManager(int minInterval, int maxInterval, bool betaEnabled)
        {
            logger.Trace("Starting Reporting manager...");

            this._service = ServiceWrapper.Instance;
            this._jsonSerializerSettings = new JsonSerializerSettings();
            // this causes us to leave these parameters out of the output, a reasonable choice
            // since the JSON parser can just assume these are set to default if missing.
            this._jsonSerializerSettings.NullValueHandling = NullValueHandling.Ignore;

            _minInterval = minInterval;
            _maxInterval = maxInterval;
            // Starting the clock here means the first send comes no earlier than _minInterval
            // after construction, even if StartReporting is called sooner.
            _lastActivityTime = DateTime.Now;
            _incomingQue = new Dictionary<long, List<object>>();

            bStartReporting = false;
            this._betaEnabled = betaEnabled;
        }

        #endregion 

        public void StartReporting()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            bStartReporting = true;
        }
        public void StopReporting()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            bStartReporting = false;
        }

        /// <summary>
        /// Sends only when reporting is started and at least _minInterval ms have passed; then it
        /// sends if anything is queued, or, with an empty queue, once _maxInterval ms have passed.
        /// With 5000 and 60000, a call 3 s after the last send returns, a call at 10 s sends queued
        /// data, and with nothing queued the first call after 60 s reaches SendStatus, which writes
        /// nothing but restarts the clock.
        /// </summary>
        public void DoReporting()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            if(!bStartReporting)
            {
                return;
            }

            //Check whether the time to send data has been reached
            if (_lastActivityTime.AddMilliseconds(_minInterval) > DateTime.Now)
            {
                return;
            }

            //Check whether there is data to send
            if (_incomingQue.Count > 0)
            {
                SendStatus();
            }
            else
            {
                if (DateTime.Now > _lastActivityTime.AddMilliseconds(_maxInterval))
                {
                    SendStatus();
                }
            }
        }

        /// <summary>
        /// Only the first key and value of snapshot are used, so extra entries are ignored. A null
        /// snapshot is skipped, while an empty dictionary makes First() throw
        /// InvalidOperationException.
        /// </summary>
        public void AddStatus(Dictionary<long, object> snapshot)
        {
            logger.Trace("{0} started. Parameters: snapshot: (empty - {1})", LogHelper.LogMethod(), snapshot == null);
            lock (this)
            {
                if (snapshot == null) return;

                //Figure out what endpoint we are queueing for, and what snapshot type we are queueing
                long endpointId = snapshot.Keys.First();
                object endpointSnapshot = snapshot.Values.First();

                List<object> existingSnapshots;
                if (_incomingQue.ContainsKey(endpointId))
                {
                    existingSnapshots = _incomingQue[endpointId];
                }
                else
                {
                    existingSnapshots = new List<object>();
                }

                // check if we already have a snapshot of this type in the que.  if we do, remove it.  
                // we only keep one snapshot of each type in the que, because multiple snapshots would
                // mean ping-ponging data
                object previouslyQueuedSnapshot = null;

                // If endpoint 7 holds an AVS and a CQR snapshot and a new AVS arrives, the old AVS
                // is removed and the new one appended, leaving one of each. Snapshots of any other
                // type never match here, so they build up.
                foreach (object item in existingSnapshots)
                {
                    if (item is EndpointSnapshotCQR && endpointSnapshot is EndpointSnapshotCQR)
                    {
                        previouslyQueuedSnapshot = item;
                        break;
                    }
                    else if (item is EndpointSnapshotAVS && endpointSnapshot is EndpointSnapshotAVS)
                    {
                        previouslyQueuedSnapshot = item;
                        break;
                    }
                    else if (item is EndpointSnapshotConfig && endpointSnapshot is EndpointSnapshotConfig)
                    {
                        previouslyQueuedSnapshot = item;
                        break;
                    }
                    else if (item is EndpointNonCallActivity && endpointSnapshot is EndpointNonCallActivity)
                    {
                        previouslyQueuedSnapshot = item;
                        break;
                    }
                }

                // we found a previously queued snapshot of the same type.  remove it and add the more recent one                            
                if (previouslyQueuedSnapshot != null) existingSnapshots.Remove(previouslyQueuedSnapshot);

                existingSnapshots.Add(endpointSnapshot);
                // Writing back is needed for a new endpoint, whose list was only created locally;
                // for a known endpoint it stores the same list again.
                _incomingQue[endpointId] = existingSnapshots;
            }
        }

        public void SendStatus()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            // Taking the same lock as AddStatus stops snapshots from being added while the queue
            // is read and cleared.
            lock (this)
            {
                //Send monitor data
                if (_incomingQue.Count > 0)
                {
                    List<object> cqrList = new List<object>();
                    List<object> avList = new List<object>();
                    List<object> ncaList = new List<object>();
                    List<object> cfgList = new List<object>();

                    // The type lists build up across all endpoints, so each real-time report
                    // combines every endpoint. Config lists are written and cleared per endpoint,
                    // so each config entry carries its own endpoint id.
                    foreach (KeyValuePair<long, List<object>> entry in _incomingQue)
                    {
                        long id = entry.Key;

                        foreach (var item in entry.Value)
                        {
                            if (item is EndpointSnapshotCQR)
                            {
                                cqrList.Add(item);
                            }
                            else if (item is EndpointSnapshotAVS)
                            {
                                avList.Add(item);
                            }
                            else if (item is EndpointSnapshotConfig)
                            {
                                cfgList.Add(item);
                            }
                            else if (item is EndpointNonCallActivity)
                            {
                                ncaList.Add(item);
                            }
                        }

                        // if we are not instrumented for beta features, we remove them from the log entries
                        if (!_betaEnabled)
                        {
                            // This runs once per endpoint on the lists gathered so far, so items
                            // from earlier endpoints pass through it again.
                            this.removeBetaFields(cqrList);
                            this.removeBetaFields(avList);
                            this.removeBetaFields(ncaList);
                        }
                        
                        if (cfgList.Count > 0)
                        {
                            // A failed config write is logged, and the loop goes on with the next
                            // endpoint.
                            try
                            {
                                var configEntry = CreateLogEntry(cfgList, "cfg", "CFG.JSON", id);
                                _service.WriteLog(new[] { configEntry });
                            }
                            catch (Exception ex)
                            {
                                logger.Error(ex, "Unable to write config log to server.");
                            }
                            cfgList.Clear();
                        }
                    }
                    // The queue is emptied before the real-time writes, so data from a failed
                    // write below is not queued again.
                    _incomingQue.Clear();

                    // One try covers all three writes, so if the CQR write throws, the AVS and NCA
                    // writes are skipped.
                    try
                    {
                        if (cqrList.Count > 0)
                        {
                            var cqrEntry = CreateLogEntry(cqrList, "key", "RT.JSON");
                            _service.WriteLog(new[] { cqrEntry });
                        }
                        if (avList.Count > 0)
                        {
                            var avEntry = CreateLogEntry(avList, "avs", "RT.JSON");
                            _service.WriteLog(new[] { avEntry });
                        }
                        if (ncaList.Count > 0)
                        {
                            var ncaEntry = CreateLogEntry(ncaList, "nca", "RT.JSON");
                            _service.WriteLog(new[] { ncaEntry });
                        }


                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Unable to write CQR, AV, and/or NCA log to server.");
                    }
                }
            }
            // Updated even when nothing was queued or a write failed, which restarts both
            // intervals in DoReporting.
            _lastActivityTime = DateTime.Now;
        }

        // we got a bug where when there was a lot of beta fields in the packet,
        // no data would get sent to the server.  we are going to workaround it for now
        private void removeBetaFields(List<object> reportList)
        {
            // Changes the list in place. AVS items stay but have audioStatus and
            // duplexConfiguration set to null, CQR items are left untouched, and items of any
            // other type are gathered and then removed in a second loop, because a List cannot
            // change while foreach enumerates it.
            List<object> reportListTemp = new List<object>();
            foreach (var item in reportList)
            {
                if (item is EndpointSnapshotAVS)
                {
                    EndpointSnapshotAVS ep = (EndpointSnapshotAVS)item;
                    ep.audioStatus = null;
                    ep.duplexConfiguration = null;
                }
                else if (item is EndpointSnapshotCQR)
                {
                }
                else
                {
                    reportListTemp.Add(item);
                }
            }

            foreach(var item in reportListTemp)
            {
                reportList.Remove(item);
            }

        }

        /// <summary>
        /// Wraps the list in a MonitorReport and serializes it as the message text. An epID of -1
        /// means no endpoint; any other value is stored in Context as a boxed long, which
        /// ServiceWrapper.WriteLog turns back into the activity's endpointId.
        /// </summary>
        private LogMessage CreateLogEntry(List<object> dataList, string reportType, string logType = "RT.JSON", long epID=-1)
        {
            logger.Trace("{0} started. Parameters: dataList: (empty - {1}), reportType: ({2})", LogHelper.LogMethod(), dataList == null, reportType);
            var monitorReport = new MonitorReport(reportType, dataList);
            var jsonString = JsonConvert.SerializeObject(monitorReport, _jsonSerializerSettings);
            var logEntry = new LogMessage();
            logEntry.Type = logType;
            logEntry.Message = jsonString;
            if (epID != -1)
            {
                logEntry.Context = epID;
            }
            return logEntry; 
        }

        public void Dispose()
        {
            //nothing to do
        }
    }
}
