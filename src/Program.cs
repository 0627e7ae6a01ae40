/*
 * Starts the program: with "config" as the first argument it runs ConfigForm in a Windows Forms
 * message loop and returns; otherwise it runs a MainJob, which Ctrl+C stops.
 */
using System;
using System.Windows.Forms;
using NLog;
using Sellano.Common;
using Sellano.vMonitor.Config;

namespace Sellano.vMonitor
{
    /// <summary>
    /// Starts the monitor, or with the argument "config" the config utility.
    /// </summary>
    public static class Program
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        [STAThread]
        public static void Main(string[] args)
        {
            logger.Trace("{0} started.", LogHelper.LogMethod());
            if (args.Length > 0 && args[0] == "config")
            {
                Application.EnableVisualStyles();
                Application.Run(new ConfigForm());
                return;
            }

            var job = new MainJob();
            Console.CancelKeyPress += (sender, e) =>
            {
                // Setting Cancel keeps the runtime from ending the process at once, so job.Stop
                // handles the shutdown.
                e.Cancel = true;
                job.Stop();
            };
            job.Start();
        }
    }
}
