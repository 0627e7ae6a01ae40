/*
 * Hosts the monitor's blocking main loop. The static constructor calls
 * SellanoApplication.OnAppStart once, before first use. Start initializes the MonitorManager
 * singleton on the calling thread, then sleeps in one-second steps until Stop clears _looping. It
 * then disposes the manager, and the finally block always calls OnAppTerminate, even after a fatal
 * error.
 */
using NLog;
using System;
using System.Threading;
using Sellano.Common;

namespace Sellano.vMonitor
{
    public class MainJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private bool _looping;
        private MonitorManager _vmon;
        private const int Cycle = 1;
        private const int ConfigCheckCycle = 60;
        private DateTime _nextConfigCheckTime;

        static MainJob()
        {
            SellanoApplication.OnAppStart();
        }

        /// <summary>
        /// run job
        /// </summary>
        public void Start()
        {
            try
            {
                Logger.Trace("{0} started", LogHelper.LogMethod("Start"));

                // Clears the server logging context before the manager starts.
                ServerLoggingTarget.CurrentContext = null;

                _looping = true;
                _vmon = MonitorManager.Instance; // call from this thread to initialize singleton instance
                _vmon.Init();
                _nextConfigCheckTime = DateTime.Now.AddSeconds(ConfigCheckCycle);
                
                while (_looping)
                {
                    // Stop takes effect within about one second, when this sleep ends and the flag
                    // is checked again.
                    Thread.Sleep(1000);

                    if (DateTime.Now >= _nextConfigCheckTime)
                    {
                        _vmon.CheckConfig();
                        _nextConfigCheckTime = DateTime.Now.AddSeconds(ConfigCheckCycle);
                    }
                }

                Logger.Info("Main job loop terminated");

                // clean up
                MonitorManager.Instance.Dispose();
            }
            catch (Exception e)
            {
                Logger.Fatal(e, "Main loop terminated due to a fatal error.");
            }
            finally
            {
                // stop
                SellanoApplication.OnAppTerminate();
            }
        }

        /// <summary>
        /// stop
        /// </summary>
        public void Stop()
        {
            // Only clears the flag. Cleanup happens later on the thread running Start.
            this._looping = false;
        }
    }
}
