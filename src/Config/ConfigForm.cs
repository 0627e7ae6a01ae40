/*
 * Runs the configuration utility's form, cut down to the server connection tab. The constructor
 * relabels the client type, builds the form, removes the other tabs, loads the shared service's
 * saved config into the connection control and subscribes Connect to its test button. Connect
 * saves the edited config, attempts a login, and reports either success or a failure message
 * mapped from the exception text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Sellano.Common;
using Sellano.Common.UI;
using System.Windows.Forms;

namespace Sellano.vMonitor.Config
{
    public sealed partial class ConfigForm : R2ConfigForm
    {
        private readonly ServiceWrapper _service;

        private const string ActionAdd = "Add Infrastructure";
        private const string ActionModify = "Save Infrastructure";
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public ConfigForm()
        {
            _service = ServiceWrapper.ConfigInstance;
            // Runs before anything else in the form, so all later calls in this process see the
            // utility's client type.
            AppConstant.ClientAppType = "vEndpointMonitorConfig";
            InitializeComponent();
            InitializeUI();
            ServerConnectionControl.LoadConfig(_service.R2Config);
            ServerConnectionControl.OnTestConnection += Connect;
        }

        // set form elements to the initial state before starting
        private void InitializeUI()
        {
            // Adds 60 pixels to the height inherited from the base form before the tabs are
            // removed.
            Height += 60;
            RemoveAllTabsExceptServerConnection();
        }

        private void RemoveAllTabsExceptServerConnection()
        {
            TabControlMain.TabPages.Remove(tabPageSystemList);
            TabControlMain.TabPages.Remove(tabPageSystemAction);
        }

        private void Connect(object sender, EventArgs eventArgs)
        {
            try
            {
                // If the event arguments are not a ConfigEventArgs, this cast throws and the catch
                // below reports the exception message.
                var config = ((ConfigEventArgs)eventArgs).Config;

                // re-assemble address
                config.ServerUrl = config.ServerUrl;
                // Saving happens before the login, so the edited settings are persisted even when
                // the login then fails.
                config.Save();

                // login
                _service.Login();

                // successful connection
                ServerConnectionControl.OnConnectionSuccessful(true);
            }
            catch (Exception e)
            {
                string message;
                // Matches substrings of the exception message in order. "Login invalid" wins over
                // "(99)" if both appear, and any other text is shown unchanged.
                if (e.Message.Contains("Login invalid"))
                    message = "Invalid credentials. Please try again.";
                else if (e.Message.Contains("(99)"))
                    message = "vEndpointMonitor Feature is disabled. Please contact administrator.";
                else 
                    message = e.Message;

                Logger.Error(e, "encountered an exception. ");
                ServerConnectionControl.OnConnectionFailed(message);
                // After a failed test, only the connection tab remains.
                RemoveAllTabsExceptServerConnection();
            }
        }
    }
}
