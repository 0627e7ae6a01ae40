/*
 * Stores one session's offline work in two tables: call events serialized as XML and keyed by an
 * integer ID, and activity log entries serialized as XML. Events without a server id get a
 * negative local id so they can be told apart from server ids. Promote later sends every event and
 * every log entry through an IVControlService, then clears and persists each table once its rows
 * are handed over.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Sellano.Common;
using Sellano.vMonitor.VCR;

namespace Sellano.vMonitor {
    /// <summary>
    /// Data store of a session.
    /// </summary>
    internal class SessionDataStore : LocalStoreBase {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private DataTable _callEventTable;
        private DataTable _logTable;

        public static SessionDataStore Open(string fileName, bool createOnly) {
            logger.Trace("{0} started. Parameters: fileName: ({1}), createOnly: ({2})", LogHelper.LogMethod(), fileName, createOnly);
            return new SessionDataStore(fileName, createOnly);
        }

        protected SessionDataStore(string fileName, bool createOnly)
            : base(fileName, createOnly) {
            logger.Trace("SessionDataStore starting...");
        }

        protected override void InitStructure() {
            logger.Trace("{0} started.", LogHelper.LogMethod());

            this._callEventTable = UpdateTableStructure("CallEvent", new[] { "ID", "Event" }, new[] { typeof(int), typeof(string) }, new string[0]);
            this._logTable = UpdateTableStructure("Log", new[] { "ID", "Message" }, new[] { typeof(int), typeof(string) }, new string[0]);
        }

        public void SaveCallEvent(CallEvent callEvent) {
            logger.Trace("{0} started. Parameters: callEvent: (empty - {1})", LogHelper.LogMethod(), callEvent == null);
            // An id of 0 means no server id is present; with 3 rows already stored, the new local
            // id becomes -4.
            if (callEvent.id == 0) {
                // the id is not valid either existed in db or not, change id in local store to make it different from id in txt db.
                callEvent.id = -(_callEventTable.Rows.Count + 1);
            }
            var xml = XmlSerializerUtil.Serialize(callEvent);

            // An existing row with this ID is overwritten, so saving the same event again updates
            // its XML instead of adding a row.
            var rows = _callEventTable.Select("ID=" + callEvent.id);
            if (rows.Count() == 0) {
                var r = _callEventTable.NewRow();
                r["ID"] = callEvent.id;
                r["Event"] = xml;
                _callEventTable.Rows.Add(r);
            } else {
                var r = rows[0];
                r["Event"] = xml;
            }

            Persist();
        }

        public void Log(Activity[] activities) {
            logger.Trace("{0} started. Parameters: activities: (empty - {1})", LogHelper.LogMethod(), activities == null);
            foreach (var activity in activities) {
                // Activities whose type contains 'debug', in any letter case, are not stored.
                if (activity.type.ToLower().Contains("debug")) continue;
                LogOne (activity);
            }
            

            // Once the log passes 120 rows it is cut to 80 by repeatedly removing index 21, which
            // keeps the first 21 rows and the newest ones. With 125 rows, 45 removals keep rows 0
            // to 20 and the last 59.
            if (_logTable.Rows.Count > 120) {
                while (_logTable.Rows.Count > 80) {
                    _logTable.Rows.RemoveAt(21);
                }
            }

            Persist();
        }

        private void LogOne(Activity a) {
            logger.Trace("{0} started. Parameters: a: (empty - {1})", LogHelper.LogMethod(), a == null);
            var row = _logTable.NewRow();
            // ID is the row count plus one at insert time.
            row["ID"] = _logTable.Rows.Count + 1;
            row["Message"] = XmlSerializerUtil.Serialize(a);
            _logTable.Rows.Add(row);
        }

        public bool Promote(IVControlService vcs) {
            logger.Trace("{0} started. Parameters: vcs: (empty - {1})", LogHelper.LogMethod(), vcs == null);
            if (_callEventTable.Rows.Count > 0) {
                foreach(DataRow row in _callEventTable.Rows) {
                    var xml = (string)row["Event"];
                    var callEvent = XmlSerializerUtil.Deserialize<CallEvent>(xml);
                    // Negative ids are local only, so the event is sent as a new one with no id.
                    if (callEvent.id < 0) {    // using local id
                        callEvent.id = 0;
                        callEvent.idSpecified = false;
                    }
                    vcs.SaveCallEvent(callEvent);
                }
                // A table is cleared only after all its rows were handed over; an exception stops
                // before Clear and leaves every row in place, including those already sent.
                _callEventTable.Clear();
                Persist();
            }

            if (_logTable.Rows.Count > 0) {
                var list = new List<Activity>();
                foreach (DataRow row in _logTable.Rows) {
                    var xml = (string)row["Message"];
                    var activity = XmlSerializerUtil.Deserialize<Activity>(xml);
                    list.Add(activity);
                }
                vcs.Log(list.ToArray());
                _logTable.Clear();
                Persist();
            }
            return true;
        }
    }
}
