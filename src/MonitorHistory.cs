/*
 * Keeps per-endpoint monitoring records for the whole monitoring session. MonitorHistory owns a
 * list of MonitorHistoryEntry objects, searched linearly by endpoint ID. AddMonitor is a
 * get-or-create, so each ID appears at most once. ConnectionLost only counts against entries
 * already added, so AddMonitor must run first. Each entry tracks its own start time, a
 * disconnection count, and a short rolling log of recent calls that is replaced in place when a
 * call ID repeats.
 */
using System;
using System.Collections.Generic;
using Sellano.Codec;
using NLog;
using Sellano.Common;

namespace Sellano.vMonitor
{
    /// <summary>
    /// This is to keep all that has been monitored so far 
    /// </summary>
    public class MonitorHistory
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set once by the constructor. Each entry's failure rate uses that entry's own creation
        /// time, not this value.
        /// </summary>
        public DateTime monitorStartTime;
        internal List<MonitorHistoryEntry> monitorList = new List<MonitorHistoryEntry>();

        /// <summary>
        /// cotr
        /// </summary>
        /// <param name="startTime"></param>
        public MonitorHistory(DateTime startTime)
        {
            monitorStartTime = startTime;
        }

        /// <summary>
        /// Add entry
        /// </summary>
        /// <param name="endpointID"></param>
        /// <returns></returns>
        public MonitorHistoryEntry AddMonitor(long endpointID)
        {
            logger.Trace("{0} started. Parameters: endpointID: ({1})", LogHelper.LogMethod("AddMonitor"), endpointID);
            // Reuses an existing record, which keeps that endpoint's disconnection count, call log
            // and start time. Only an unseen ID gets a new record stamped with the current time.
            MonitorHistoryEntry ret = FindHistory(endpointID);
            if (ret == null)
            {
                ret = new MonitorHistoryEntry(endpointID, DateTime.Now);
                monitorList.Add(ret);
            }
            return ret;
        }

        /// <summary>
        /// Remove entry
        /// </summary>
        /// <param name="endpointID"></param>
        public void RemoveMonitor(long endpointID)
        {
            logger.Trace("{0} started. Parameters: endpointID: ({1})", LogHelper.LogMethod("RemoveMonitor"), endpointID);
            MonitorHistoryEntry found = FindHistory(endpointID);
            if (found != null)
            {
                monitorList.Remove(found);
            }
        }

        /// <summary>
        /// Find entry
        /// </summary>
        /// <param name="endpointId"></param>
        /// <returns></returns>
        public MonitorHistoryEntry FindHistory(long endpointId)
        {
            logger.Trace("{0} started. Parameters: endpointId: ({1})", LogHelper.LogMethod("FindHistory"), endpointId);
            // Returns the first match, or null when the list is empty or the ID is absent.
            foreach (MonitorHistoryEntry entry in monitorList)
            {
                if (entry.EndpointId == endpointId)
                    return entry;
            }
            return null;
        }

        /// <summary>
        /// Add or increment unreachable instance 
        /// </summary>
        /// <param name="endpointId"></param>
        public void ConnectionLost(long endpointId)
        {
            logger.Trace("{0} started. Parameters: endpointId: ({1})", LogHelper.LogMethod("ConnectionLost"), endpointId);
            MonitorHistoryEntry found = FindHistory(endpointId);
            // For an ID that was never added this does nothing, so that disconnection is not
            // recorded.
            if (found != null)
            {
                found.NumDisconnections++;
            }
        }

        /// <summary>
        /// clear out all monitoring history  
        /// </summary>
        public void Clear()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod("Clear"));
            monitorList.Clear();
        }
    }

    /// <summary>
    /// record that defines monitoring history of a particular endpoint
    /// </summary>
    public class MonitorHistoryEntry
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private long _epID;
        private DateTime _startTime;
        /// <summary>
        /// A public field changed directly by MonitorHistory.ConnectionLost. It starts at zero and
        /// only ever goes up.
        /// </summary>
        public int NumDisconnections;

        /// <summary>
        /// consructor
        /// </summary>
        /// <param name="epID"></param>
        /// <param name="startTime"></param>
        public MonitorHistoryEntry(long epID, DateTime startTime)
        {
            logger.Trace("{0} started. Parameters: epID: ({1}), startTime: ({2})", LogHelper.LogMethod(".ctor"), epID, startTime);
            _startTime = startTime;
            _epID = epID;
        }

        /// <summary>
        /// percent disconnect
        /// </summary>
        /// <returns></returns>
        public double ConnectionFailureRate()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod("ConnectionFailureRate"));
            // Returning early on zero skips the time calculation.
            if (NumDisconnections == 0)
                return 0;

            TimeSpan timeSpan = DateTime.Now.Subtract(_startTime);

            // Under one whole hour the raw count is returned. For example, 3 disconnections in 40
            // minutes gives 3. 5 disconnections over 2 hours 30 minutes gives 5 / 2.5 = 2.0.
            if ((int)timeSpan.TotalHours == 0)
                return NumDisconnections;
            else
                return NumDisconnections / timeSpan.TotalHours;
        }

        /// <summary>
        /// get endpoint id
        /// </summary>
        public long EndpointId
        {
            get
            {
                return _epID;
            }
        }

        #region CallHistory

        public CallLog callLog = new CallLog();

        /// <summary>
        /// Save call entry
        /// </summary>
        /// <param name="callEntry"></param>
        public void SaveCallEntry(RecentCallEntry callEntry)
        {
            logger.Trace("{0} started. Parameters: callEntry: (empty - {1})", LogHelper.LogMethod("SaveCallEntry"), callEntry == null);
            // A null callEntry throws a NullReferenceException here, before the log is changed.
            RecentCallEntry found = callLog.FindCallEntry(callEntry.CallId);
            
            if (found == null)
            {
                // Trimming runs only before an add. A list of 20 grows to 21, and a list of 21
                // drops its oldest entry and returns to 21, so the log holds at most 21 calls.
                if (callLog.Calls.Count > 20)
                    callLog.Calls.RemoveAt(0);

                callLog.Calls.Add(callEntry);
            }
            else
            {
                // Removing and then inserting at the same index swaps in the newer record without
                // changing its position in the chronological list.
                int index = callLog.FindCallEntryIndex(found.CallId);
                callLog.Calls.RemoveAt(index);
                callLog.Calls.Insert(index, callEntry);
                logger.Trace("SaveCallEntry: index : ({0}), callentry: ({1})", index, callEntry.ToPrintString());
            }
        }

        /// <summary>
        /// Clear call log
        /// </summary>
        public void ClearCallLog()
        {
            logger.Trace("{0} started.", LogHelper.LogMethod("ClearCallLog"));
            // Assigns a new CallLog rather than emptying the old one. Code still holding the
            // previous callLog or its Calls list keeps seeing the old calls.
            callLog = new CallLog();
        }

        #endregion
    }
}
