/*
 * Keeps the index of offline session files, one row per session with its id, creation time and
 * data file name, and uploads them through Promote. AddSession and Promote lock on the same
 * instance, so no session is added while the index is being drained.
 */
using System;
using System.Data;
using System.IO;
using Sellano.Common;
using Sellano.vMonitor.VCR;

namespace Sellano.vMonitor {
    /// <summary>
    /// Index of session stores.
    /// </summary>
    internal class SessionIndexStore : LocalStoreBase {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private const string SessionTbl = "Sessions";
        private DataTable _sessionTable;

        public SessionIndexStore () : base("session.ndx") {}
        
        protected override void InitStructure () {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            _sessionTable = UpdateTableStructure (SessionTbl, new[] {"ID", "Time", "SessionDataFile"}, new[] {typeof (string), typeof (DateTime), typeof (string)}, new string[0]);
        }

        public void AddSession (string id, string fileName) {
            logger.Trace("{0} started. Parameters: id: ({1}), fileName: ({2})", LogHelper.LogMethod(), id, fileName);
            lock (this) {
                var r = _sessionTable.NewRow();
                r["ID"] = id;
                r["Time"] = DateTime.Now;
                r["SessionDataFile"] = fileName;
                _sessionTable.Rows.Add(r);

                Persist();
            }
        }

        public void Promote (IVControlService currentSession, IVControlService newSession, bool force) {
            lock (this) {
                logger.Trace("{0} started. Parameters: currentSession: (empty - {1}), newSession: (empty - {2}), force: ({3})", LogHelper.LogMethod(), currentSession == null, newSession == null, force);
                // Rows are processed from the head, and each is removed and persisted right after
                // its attempt, so an interrupted run resumes with the next unprocessed session.
                while (_sessionTable.Rows.Count > 0) {
                    var row = _sessionTable.Rows[0];
                    try {
                        var id = (string)row["ID"];
                        var fileName = (string)row["SessionDataFile"];
                        var store = SessionDataStore.Open(fileName, false);

                        // A session indexed under the live session id is pushed through
                        // currentSession. Any other session needs newSession logged in just for
                        // its upload and logged out afterwards, even on failure.
                        if (id == currentSession.Session.sessionId) {
                            store.Promote(currentSession);
                        } else {
                            newSession.Login();
                            try {
                                store.Promote(newSession);
                            } finally {
                                newSession.Logout();
                            }
                        }

                        // The data file is deleted only after its data was promoted.
                        File.Delete(fileName);
                        logger.Debug("offline session#{0} data pushed. {1}", id, LogHelper.LogLine());
                    } catch (Exception ex) {
                        // With force, a failure is logged and the row is still removed below,
                        // dropping that session from the index. Without force, the exception
                        // propagates and the row stays for a later attempt.
                        if (force) {
                            logger.Error(ex, "session data promotion failure; continue regardless.");
                        } else {
                            throw;
                        }
                    }

                    _sessionTable.Rows.RemoveAt(0);
                    Persist();
                }
            }
        }

        public bool HasLocalData() {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            return _sessionTable.Rows.Count > 0;
        }
    }
}
