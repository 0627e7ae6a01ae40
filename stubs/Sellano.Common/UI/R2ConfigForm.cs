// Stands in for the maker's Sellano.Common library (the config utility's form and its server connection tab).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sellano.Common.UI
{
    public class ConfigEventArgs : EventArgs
    {
        public ConfigEventArgs(R2Config config)
        {
            Config = config;
        }

        public R2Config Config { get; private set; }
    }

    // A form of tabs; the first, "Server Connection", holds the ServerConnectionControl.
    public class R2ConfigForm : Form
    {
        public R2ConfigForm()
        {
            ClientSize = new Size(412, 350);
            Text = "Configuration";
            TabControlMain = new TabControl { Name = "TabControlMain", Dock = DockStyle.Fill };
            var tabPage = new TabPage("Server Connection") { Name = "tabPageServerConnection", Padding = new Padding(3) };
            ServerConnectionControl = new ServerConnectionControl { Name = "serverConnectionControl", Dock = DockStyle.Fill };
            tabPage.Controls.Add(ServerConnectionControl);
            TabControlMain.TabPages.Add(tabPage);
            Controls.Add(TabControlMain);
        }

        protected TabControl TabControlMain { get; private set; }

        public ServerConnectionControl ServerConnectionControl { get; private set; }
    }

    // Server URL, username and password boxes, a Test button and a status label.
    public class ServerConnectionControl : UserControl
    {
        private readonly TextBox textBoxServerUrl;
        private readonly TextBox textBoxUsername;
        private readonly TextBox textBoxPassword;
        private readonly Label labelStatus;
        private R2Config _config;

        public event EventHandler OnTestConnection;

        public ServerConnectionControl()
        {
            textBoxServerUrl = AddRow("Server URL:", "textBoxServerUrl", 15);
            textBoxUsername = AddRow("Username:", "textBoxUsername", 45);
            textBoxPassword = AddRow("Password:", "textBoxPassword", 75);
            textBoxPassword.PasswordChar = '*';
            var buttonTest = new Button { Name = "buttonTest", Text = "Test", Location = new Point(100, 110), Size = new Size(90, 25) };
            buttonTest.Click += ButtonTest_Click;
            labelStatus = new Label { Name = "labelStatus", Location = new Point(10, 145), Size = new Size(380, 60) };
            Controls.Add(buttonTest);
            Controls.Add(labelStatus);
        }

        private TextBox AddRow(string caption, string name, int top)
        {
            Controls.Add(new Label { Text = caption, Location = new Point(10, top + 3), Size = new Size(85, 20) });
            var textBox = new TextBox { Name = name, Location = new Point(100, top), Size = new Size(280, 20) };
            Controls.Add(textBox);
            return textBox;
        }

        // Fills the boxes from the config and keeps it for the test.
        public void LoadConfig(R2Config config)
        {
            _config = config;
            textBoxServerUrl.Text = config == null ? "" : config.ServerUrl ?? "";
            textBoxUsername.Text = config == null ? "" : config.ServerUsername ?? "";
            textBoxPassword.Text = config == null ? "" : config.ServerPassword ?? "";
        }

        private void ButtonTest_Click(object sender, EventArgs e)
        {
            if (_config == null)
            {
                OnConnectionFailed("No configuration loaded.");
                return;
            }
            _config.ServerUrl = textBoxServerUrl.Text.Trim();
            _config.ServerUsername = textBoxUsername.Text.Trim();
            _config.ServerPassword = textBoxPassword.Text;
            labelStatus.ForeColor = SystemColors.ControlText;
            labelStatus.Text = "Testing connection...";
            labelStatus.Refresh();
            OnTestConnection?.Invoke(this, new ConfigEventArgs(_config));
        }

        public void OnConnectionSuccessful(bool success)
        {
            labelStatus.ForeColor = Color.DarkGreen;
            labelStatus.Text = "Connection successful.";
        }

        public void OnConnectionFailed(string message)
        {
            labelStatus.ForeColor = Color.Red;
            labelStatus.Text = message;
        }
    }
}
