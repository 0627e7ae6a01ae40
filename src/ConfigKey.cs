/*
 * Lists the configuration key names shared by the adapter side of the service, all under the
 * "van." prefix except the time zone key. They are plain const strings, so each value must stay
 * unique. A mistyped value silently reads some other setting or none at all.
 */
namespace Sellano.vMonitor
{
    /// <summary>
    /// define all app specific constants. 
    /// This name should be unique across all app 
    /// only common config keys here
    /// </summary>
    class ConfigKey
    {
        // vAdapter related config
        public const string TimeZoneId = "windows.tz.id";
        public const string ReceiverUrl = "van.adr.url";
        public const string ReportServerUrl = "van.rpt.url";
        public const string RealTimeReceiverUrl = "van.rdr.url";
        public const string RealTimePollingEnabled = "van.rdr.enabled";
        public const string RealTimePollingIntervalMs = "van.rdr.intervalMs";
        public const string PollingEnabled = "van.polling.enabled";
        public const string ParallelPolling = "van.parallel.polling";
        public const string CustomDataPath = "van.customData.path";
        public const string CustomDataPollingCycle = "van.customData.pollingCycle";
        public const string AppsDataPollingCycle = "van.appsData.pollingCycle";
        public const string AllowableSystemTypes = "van.allowable.system.types";
        public const string ProxyBypassList = "van.proxy.bypass.list";
        public const string CustomCollectorAssembly = "van.custom.collector.assembly";
        public const string WebexNumApiRetries = "van.webex.apiRetries";
        /// <summary>
        /// The seven ExtFtp keys share the "van.ext.ftp." prefix. Keep any new key for this group
        /// under the same prefix so all of its settings stay together.
        /// </summary>
        public const string ExtFtpEnabled = "van.ext.ftp.enabled";
        public const string ExtFtpHost = "van.ext.ftp.host";
        public const string ExtFtpUserName = "van.ext.ftp.user";
        public const string ExtFtpPassword = "van.ext.ftp.pass";
        public const string ExtFtpSecure = "van.ext.ftp.secure";
        public const string ExtFtpPath = "van.ext.ftp.path";
        public const string ExtFtpFileAccessPath = "van.ext.ftp.fileAccessPath";
    }
}
