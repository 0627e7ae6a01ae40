/*
 * Holds the constants the monitor shares: the application name, the data folder and config file
 * path under the machine-wide application data folder, the web service path, cache keys and the
 * string keys used to look up settings in the configuration. Every value is a compile-time
 * constant except ClientAppType and the two paths. AppDataHome and ConfigFilename are static
 * readonly fields, computed once when the type is first used. ConfigFilename is built from
 * AppDataHome, which works because static field initializers run in the order they are written.
 */
using System;
using System.IO;

namespace Sellano.vMonitor
{
    // define all global constants that need to share between processes here.
    /// <summary>
    /// group of constants related to application
    /// </summary>
    class AppConstant
    {
        /// <summary>
        /// Unlike the other members this is a plain static field, so any code in the process can
        /// overwrite it. ConfigForm's constructor replaces it with "vEndpointMonitorConfig", so the
        /// same shared code reports a different client type in the config utility than in the
        /// monitor itself.
        /// </summary>
        public static string ClientAppType = "vEndpointMonitor";
        /// <summary>
        /// Const values are copied into calling assemblies when they are compiled, so changing this
        /// or any other const here needs those assemblies rebuilt. ConfigFilename, derived below,
        /// resolves to
        /// &lt;CommonApplicationData&gt;\Sellano\vEndpointMonitor\vEndpointMonitor.config. Moving
        /// ConfigFilename above AppDataHome would pass null to Path.Combine and fail type
        /// initialization with an ArgumentNullException.
        /// </summary>
        public const string AppName = "vEndpointMonitor";

        
        /// <summary>
        /// app data folder
        /// </summary>
        public static readonly string AppDataHome 
            = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Sellano\vEndpointMonitor");
        /// <summary>
        /// config file name
        /// </summary>
        public static readonly string ConfigFilename = Path.Combine(AppDataHome, "vEndpointMonitor.config");
        /// <summary>
        /// webservice service path
        /// </summary>
        public const string ServicePath = "/vdp/services/vControlService?wsdl";

        /// <summary>
        /// log level (setting) frequently changed while running
        /// </summary>
        public const string LogLevel_Config = "vcr.logging.level";
        
        /// <summary>
        /// configuration, frequently accessed while running
        /// </summary>
        public const string CacheKey_Config = "Config";

        /// <summary>
        /// endpoint list caching for multiple directives
        /// </summary>
        public const string CacheKey_EndpointList = "EndpointList";

        /// <summary>
        /// username cache. this application is not expecting sessionid masking
        /// </summary>
        public const string CacheKey_User = "Username";

        /// <summary>
        /// sessioninfo cache
        /// </summary>
        public const string CacheKey_SessionInfo = "SessionInfo";

        /// <summary>
        /// configuration - session id
        /// </summary>
        public const string CacheKey_SessionId = "SessionId";

        /// <summary>
        /// configuration - dataset
        /// </summary>
        public const string CacheKey_DataSet = "DataSet:";

        // Keys for configs specific to this app

        /// <summary>
        /// configuraiton - poll interval (minimum) 
        /// </summary>
        public const string ConfigPollIntervalMin = "vmon.poll.min.interval";
        /// <summary>
        /// configuraiton - poll interval (maximum) 
        /// </summary>
        public const string ConfigPollIntervalMax = "vmon.poll.max.interval";
        /// <summary>
        /// configuraiton - poll interval (for spark endpoint) 
        /// </summary>
        public const string ConfigPollIntervalSpark = "vmon.poll.spark.interval";
        /// <summary>
        /// configuration - app restart interval (k)
        /// </summary>
        public const string ConfigAutoRestartInterval = "vmon.auto.restart.interval";

        /// <summary>
        /// configuration - Driver Definition XML 
        /// </summary>
        public const string DriverDefinitionXML = "vcr.codec.factory.xml";

        /// <summary>
        /// configuration collecting raw output from appropriate systems enabled or not
        /// </summary>
        public const string SelectiveTracing = "vcr.selective.tracing";

        /// <summary>
        /// configuratino - commands in a comma separated string. Command code can be found in <code>Command enum</code> in Sellano.Codec class 
        /// </summary>
        public const string ConfigCommand = "vmon.command";

        /// <summary>
        /// configuration - space separated list of FQDNs of SolarWinds Information Service hosts
        /// </summary>
        public const string SolarwindsHost = "vcr.solarwinds.server.url";
        /// <summary>
        /// configuration: username for SolarWinds hosts
        /// </summary>
        public const string SolarwindsUsername = "vcr.solarwinds.username";
        /// <summary>
        /// configuration: password for SolarWinds hosts
        /// </summary>
        public const string SolarwindsPassword = "vcr.solarwinds.password";

        /// <summary>
        /// configuration - extra confguration in XML. Used to store RealPresence CodecIP
        /// </summary>
        public const string ExtraConfig = "vcr.extra.config";

        /// <summary>
        /// beta flag for displayed in version
        /// </summary>
        public const string BetaFlag = "betaFlag";

        /// <summary>
        /// flag indicating vMonitor is in hardware monitoring mode
        /// </summary>
        public const string HardwareMonitoring = "hardwareMonitoring";
    }
}
