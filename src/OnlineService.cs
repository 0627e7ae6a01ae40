/*
 * Wraps the VControlService web service behind IVControlService. Login builds a fresh proxy with
 * its own cookie container, sends the password encrypted by a cipher keyed on the user name, and
 * decrypts the returned session id. Every other call passes the current session id. The calls that
 * fetch config, endpoint lists or data sets also write their result to the local cache so it can
 * be read back offline. Login, RefreshLogin and Logout keep Session in step with the server, and a
 * null Session means no login.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using Sellano.Common;
using Sellano.vMonitor.VCR;

namespace Sellano.vMonitor {
    /// <summary>
    /// Wraps web service - VControlService. Login/Logout handled automatically.
    /// </summary>
    internal class OnlineService : IVControlService {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Sent as the session id when no Session exists, so calls made before login still carry a
        /// fixed placeholder.
        /// </summary>
        private const string UndefinedSession = "undefined";
        private VControlService _webService;
        private readonly R2Config _r2Config;

        public SessionInfo Session { get; internal set; }
        
        private string SessionId {
            get {
                if (Session != null) {
                    return Session.sessionId;
                }
                return UndefinedSession;
            }
        }

        public OnlineService(R2Config r2Config) {
            logger.Trace("OnlineService starting...");
            this._r2Config = r2Config;
        }

        public VControlService WebService {
            get { return _webService; }
        }

        public void Login() {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            DoLogin(_r2Config.ServerUsername, _r2Config.ServerPassword, 0);
        }

        public void Login(int timeout) {
            logger.Trace("{0} started. Parameters: timeout: ({1})", LogHelper.LogMethod(), timeout);
            DoLogin(_r2Config.ServerUsername, _r2Config.ServerPassword, timeout);
        }

        public void Login(string username, string password) {
            logger.Trace("{0} started. Parameters: username: ({1}), password: (empty - {2})", LogHelper.LogMethod(), username, password == null);
            DoLogin(username, password, 0);
        }

        private void DoLogin(string username, string password, int timeout) {
            // An existing session is logged out first, so each login replaces both the proxy and
            // the session.
            if (Session != null) Logout();

            _webService = new VControlService();
            _webService.CookieContainer = new CookieContainer();
            // A ServerUrl ending in one or more slashes loses them before ServicePath is appended.
            _webService.Url = _r2Config.ServerUrl.TrimEnd(new[] { '/' }) + AppConstant.ServicePath;
            // A timeout of zero or less keeps the proxy's default.
            if (timeout > 0) _webService.Timeout = timeout;

            try {
                var client = ServiceWrapper.CreateClient(_r2Config);
                // One cipher, keyed by the user name, encrypts the password and later decrypts the
                // session id.
                var cipher = CipherFactory.Create("SimpleCipher", username);
                var encryptedPassword = cipher.Encrypt(password);

                Session = WebService.login(username, encryptedPassword, client);
                // Session is set on the line above, so SessionId here still yields the encrypted
                // id, which is decrypted in place.
                Session.sessionId = cipher.Decrypt(SessionId);

                // GetConfig runs after Session is assigned and decrypted, so it uses the plain id;
                // if it throws, Session stays set while FatalException propagates.
                GetConfig();

                // The user name, serialized session and session id are cached only after login and
                // config succeed; LocalStoreManager.Login later compares against this user name.
                LocalStoreManager.Instance.CacheStore.Save(AppConstant.CacheKey_User, username);
                LocalStoreManager.Instance.CacheStore.Save(AppConstant.CacheKey_SessionInfo, XmlSerializerUtil.Serialize(Session));
                LocalStoreManager.Instance.CacheStore.Save(AppConstant.CacheKey_SessionId, SessionId);
            } catch (Exception ex) {
                logger.Fatal(ex, "Login failed");
                throw new FatalException("Login failed", ex);
            }
        }

        /// <summary>
        /// Describes this client to the server; the version string joins all four parts of the
        /// ServiceWrapper assembly version with dots.
        /// </summary>
        public static ClientInfo CreateClient(R2Config config) {
            var version = Assembly.GetAssembly(typeof (ServiceWrapper)).GetName().Version;
            var versionString = string.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);

            return new ClientInfo {
                platform = Platform.Windows,
                platformSpecified = true,
                appType = AppConstant.AppName,
                macAddress = config.MacAddress,
                computerName = Environment.MachineName,
                version = versionString
            };
        }

        /// <summary>
        /// Server errors during logout are swallowed, and Session is cleared in every case.
        /// </summary>
        public void Logout() {
            try {
                WebService.logout(SessionId);
            } catch { } finally {
                Session = null;
            }
        }

        /// <summary>
        /// Returns true only when the server reports a newer lastConfigUpdatedTime, and only then
        /// replaces Session; otherwise the old Session is kept. A 'session expired' failure
        /// triggers a full Login with the configured credentials and returns false. Any other
        /// failure is wrapped and rethrown. Without a Session it returns false without calling the
        /// server.
        /// </summary>
        public bool RefreshLogin() {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            if (Session == null) return false;

            try {
                var newSession = WebService.refresh(SessionId);
                if (newSession.lastConfigUpdatedTime > Session.lastConfigUpdatedTime) {
                    Session = newSession;
                    return true;
                }
            } catch (Exception ex) {
                logger.Error(ex, "RefreshLogin failed.");
                if (ex.Message.Contains("session expired")) {
                    Login();
                } else {
                    throw new Exception("Refresh failed", ex);
                }
            }
            return false;
        }

        public ConfigValue[] GetConfig() {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            // The configuration is cached as XML under CacheKey_Config on every call, overwriting
            // the previous copy.
            var result = WebService.getAppConfig(SessionId);

            var xml = XmlSerializerUtil.Serialize(result);
            LocalStoreManager.Instance.CacheStore.Save(AppConstant.CacheKey_Config, xml);

            return result;
        }

        public Endpoint[] GetAllEndpointsForCurrentOrg() {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            return WebService.getAllEndpoints(SessionId);
        }

        public Endpoint[] GetEndpointList() {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            var result = WebService.getEndpointList(SessionId);

            var xml = XmlSerializerUtil.Serialize(result);
            // Cached under CacheKey_EndpointList; GetAllEndpointsForCurrentOrg above is not
            // cached.
            LocalStoreManager.Instance.CacheStore.Save(AppConstant.CacheKey_EndpointList, xml);

            return result;
        }

        public void SaveCallEvent(CallEvent callEvent) {
            logger.Trace("{0} started. Parameters: callEvent: (empty - {1})", LogHelper.LogMethod(), callEvent == null);
            // The server-assigned id is written back into callEvent and marked as specified, so
            // the caller sees the stored id.
            var id = WebService.saveCallEvent(SessionId, DateTime.Now, true, callEvent);

            callEvent.id = id;
            callEvent.idSpecified = true;
        }

        public void Log(Activity[] activities) {
            logger.Trace("{0} started. sessionId: ({1}), activities: (empty - {2}), ", LogHelper.LogMethod(), SessionId, activities == null);
            _webService.log(SessionId, activities, DateTime.Now, true);
        }

        public string FetchDataSet(string key, DateTime since, bool sinceSpecified) {
            logger.Trace("{0} started. Parameters: key: ({1}), since: ({2}), sinceSpecified: ({3})", LogHelper.LogMethod(), key, since, sinceSpecified);
            var result = WebService.fetchDataSet(SessionId, key, since, sinceSpecified);

            logger.Trace("{0} started. Parameters: CacheKey_DataSet: ({0}), result: ({1})", AppConstant.CacheKey_DataSet + key, result);
            // Each data set is cached under its own key, CacheKey_DataSet followed by key.
            LocalStoreManager.Instance.CacheStore.Save(AppConstant.CacheKey_DataSet + key, result);

            return result;
        }

        public void UpdateEndpointInfo(Endpoint endpoint) {
            logger.Trace("{0} started. sessionId: ({1}), endpoint: (empty - {2})", LogHelper.LogMethod(), SessionId, endpoint == null);
            WebService.updateEndpointInfo(SessionId, endpoint);
        }

        public Layout[] GetLayouts(long endpointId) {
            logger.Trace("{0} started. sessionId: ({1}), endpoint: ({2})", LogHelper.LogMethod(), SessionId, endpointId);
            return WebService.getLayouts(SessionId, endpointId);
        }
        
        public void SaveLayout(Layout layout) {
            logger.Trace("{0} started. sessionId: ({1}), layout: (empty - {2})", LogHelper.LogMethod(), SessionId, layout == null);
            WebService.saveLayout(SessionId, layout);
        }

        public void DeleteLayout(long layoutId) {
            logger.Trace("{0} started. sessionId: ({1}), layout: ({2})", LogHelper.LogMethod(), SessionId, layoutId);
            WebService.deleteLayout(SessionId, layoutId);
        }

        /// <returns>source label info</returns>
        public string GetSourceLabels(long endpointId) {
            logger.Trace("{0} started. sessionId: ({1}), endpointId: ({2})", LogHelper.LogMethod(), SessionId, endpointId);
            return WebService.getSourceLabels(SessionId, endpointId);
        }

        /// <param name="labelInfo">source label info xml</param>
        public void UpdateSourceLabel(long endpointId, string labelInfo) {
            logger.Trace("{0} started. sessionId: ({1}), endpointId: ({2}), labelInfo: ({3})", LogHelper.LogMethod(), SessionId, endpointId, labelInfo);
            WebService.updateSourceLabel(SessionId, endpointId, labelInfo);
        }

        /// <summary>
        /// Runs a call once. If its exception message contains 'session expired', it logs in again
        /// with the configured credentials and retries exactly once, and a second failure
        /// propagates. Other failures are rethrown unchanged.
        /// </summary>
        private void Invoke(Action action) {
            try {
                action.Invoke();
            } catch (Exception ex) {
                if (ex.Message.Contains("session expired")) {
                    logger.Error(ex, "session expired.");
                    Login();
                    action.Invoke(); // retry once again
                } else {
                    throw;
                }
            }
        }

        /// <summary>
        /// Same retry rule as the void overload, returning the value of whichever attempt succeeds.
        /// </summary>
        private TReturnType Invoke<TReturnType>(Func<TReturnType> action) {
            try {
                return action.Invoke();
            } catch (Exception ex) {
                if (ex.Message.Contains("session expired")) {
                    logger.Error(ex, "session expired.");
                    Login();
                    return action.Invoke(); // retry once again
                } else {
                    throw;
                }
            }
        }
    }
}
