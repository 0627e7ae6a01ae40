/*
 * Holds one process-wide set of local stores: the cache, the index of offline sessions and the
 * store of the session in use. An offline Login requires the user name that online login cached,
 * then opens a new timestamped session file and records it in the index. Promote hands all indexed
 * sessions to the index store for upload and clears the current session, so writing again needs a
 * new Login or CarryOnSession.
 */
using System;
using Sellano.Common;
using Sellano.vMonitor.VCR;

namespace Sellano.vMonitor {
    /// <summary>
    /// Manages local file storage. Supports Cache store, session independent offline data store ans session specific users data stores.
    /// </summary>
    internal class LocalStoreManager {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Built by the static initializer, so the stores open the first time the type is used.
        /// </summary>
        private static readonly LocalStoreManager instance = new LocalStoreManager();
        private CacheStore _cacheStore;
        private SessionIndexStore _sessionIndexStore;
        private SessionDataStore _currentSessionStore;
        private string _currentSessionId;

        public static LocalStoreManager Instance {
            get { return instance;  }
        }

        public static CacheStore Cache {
            get { return Instance.CacheStore; }
        }

        private LocalStoreManager() {
            logger.Trace("LocalStoreManager starting...");
            Init();
        }

        public string SessionId {
            get { return _currentSessionId;  }
        }

        public void Init() {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            // StoreHome is assigned before the stores below are created; keep this order.
            LocalStoreBase.StoreHome = AppConstant.AppDataHome;
            _cacheStore = new CacheStore();
            _sessionIndexStore = new SessionIndexStore();
        }

        public SessionDataStore CurrentSessionStore {
            get { return _currentSessionStore; }
        }

        public CacheStore CacheStore {
            get { return _cacheStore; }
        }

        private string NewSessionStore() {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            // The millisecond timestamp is both the local session id and, with an S prefix and
            // .dat suffix, the file name of the new store.
            var sessionId = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
            var fileName = "S" + sessionId + ".dat";
            _currentSessionStore = SessionDataStore.Open(fileName, true);
            return sessionId;
        }

        private void NewLocalSession() {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            _currentSessionId = this.NewSessionStore();

            _sessionIndexStore.AddSession(_currentSessionId, _currentSessionStore.FileName);
        }

        /// <summary>
        /// Opens a new local file but indexes it under the server's session id, which lets
        /// SessionIndexStore.Promote match it to the live online session; session must not be null.
        /// </summary>
        public void CarryOnSession(SessionInfo session) {
            logger.Trace("{0} started. Parameters: session: (empty - {1})", LogHelper.LogMethod(), session == null);
            Instance.NewSessionStore();
            _currentSessionId = session.sessionId;
            _sessionIndexStore.AddSession(session.sessionId, _currentSessionStore.FileName);
        }

        public void Promote(IVControlService currentSession, IVControlService newSession, bool force) {
            logger.Trace("{0} started. Parameters: currentSession: (empty - {1}), newSession: (empty - {2}), force: ({3})", LogHelper.LogMethod(), currentSession == null, newSession == null, force);

            this._sessionIndexStore.Promote(currentSession, newSession, force);

            _currentSessionStore = null;
            _currentSessionId = null;
        }

        public void Login(string username, string password) {
            logger.Trace("{0} started. Parameters: username: ({1}), password: (empty - {2})", LogHelper.LogMethod(), username, password == null);
            // Persists and releases any previous session store before the name check.
            Logout();

            // check if login username matches stored username
            var savedUsername = CacheStore.Get(AppConstant.CacheKey_User);
            // Get returns null when no name was cached or when the cached name is older than the
            // cache TTL, and that case also ends in FatalException.
            if (username != savedUsername) {
                throw new FatalException("Cannot login with " + username);
            }

            this.NewLocalSession();
        }

        public void Logout() {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            if (_currentSessionStore != null) {
                _currentSessionStore.Persist();
                _currentSessionStore = null;
            }
        }

        public bool HasLocalData() {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            return _sessionIndexStore.HasLocalData();
        }
    }
}
