/*
 * Builds the proxy dialog in code and fills its three radio buttons, address box and port from
 * Settings. The address and port can be edited only while the manual proxy is chosen. The controls
 * are internal fields rather than locals.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyncApp
{
    /// <summary>
    /// The proxy settings. OK stores them through Settings and closes with DialogResult.OK.
    /// </summary>
    internal class SettingsForm : Form
    {
        internal RadioButton rdoNoProxy = new RadioButton() { Text = "No proxy", Location = new Point(24, 24), Size = new Size(300, 20) };
        internal RadioButton rdoSystemProxy = new RadioButton() { Text = "Use the system proxy settings", Location = new Point(24, 48), Size = new Size(300, 20) };
        internal RadioButton rdoManualProxy = new RadioButton() { Text = "Manual proxy:", Location = new Point(24, 72), Size = new Size(300, 20) };
        internal TextBox txtProxyAddress = new TextBox() { Location = new Point(110, 100), Size = new Size(210, 20) };
        /// <summary>
        /// The range matches that of a network port.
        /// </summary>
        internal NumericUpDown numProxyPort = new NumericUpDown() { Minimum = 0, Maximum = 65535, Location = new Point(110, 128), Size = new Size(80, 20) };
        internal Button btnOK = new Button() { Text = "OK", Location = new Point(176, 170) };

        public SettingsForm()
        {
            Text = "Settings";
            Icon = Properties.Resources.activesync;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(340, 205);
            Button btnCancel = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(257, 170) };
            GroupBox grpProxy = new GroupBox() { Text = "Proxy", Location = new Point(8, 4), Size = new Size(324, 156) };
            grpProxy.Controls.AddRange(new Control[] { rdoNoProxy, rdoSystemProxy, rdoManualProxy,
                new Label() { Text = "Address:", Location = new Point(40, 103), AutoSize = true }, txtProxyAddress,
                new Label() { Text = "Port:", Location = new Point(40, 131), AutoSize = true }, numProxyPort });
            Controls.AddRange(new Control[] { grpProxy, btnOK, btnCancel });
            // Enter runs the OK handler, and Escape closes with Cancel without saving anything.
            AcceptButton = btnOK;
            CancelButton = btnCancel;

            // Each button is checked only when ProxyType equals its value; if ProxyType matches
            // none, none is checked, and OK then stores SystemProxy.
            rdoNoProxy.Checked = Settings.ProxyType == Settings.ProxyTypeEnum.NoProxy;
            rdoSystemProxy.Checked = Settings.ProxyType == Settings.ProxyTypeEnum.SystemProxy;
            rdoManualProxy.Checked = Settings.ProxyType == Settings.ProxyTypeEnum.ManualProxy;
            txtProxyAddress.Text = Settings.ProxyAddress;
            // NumericUpDown.Value throws outside Minimum..Maximum, so the stored port is clamped
            // first; for example, 70000 shows as 65535 and -1 as 0.
            numProxyPort.Value = Math.Max(0, Math.Min(65535, Settings.ProxyPort));
            // This keeps the address and port enabled only while the manual proxy is checked.
            rdoManualProxy.CheckedChanged += (sender, e) => txtProxyAddress.Enabled = numProxyPort.Enabled = rdoManualProxy.Checked;
            // The handler above was attached after the buttons were set, so the starting state is
            // applied here.
            txtProxyAddress.Enabled = numProxyPort.Enabled = rdoManualProxy.Checked;
            btnOK.Click += btnOK_Click;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // The last branch covers both the system proxy and the case where no button is
            // checked.
            if (rdoNoProxy.Checked)
                Settings.ProxyType = Settings.ProxyTypeEnum.NoProxy;
            else if (rdoManualProxy.Checked)
                Settings.ProxyType = Settings.ProxyTypeEnum.ManualProxy;
            else
                Settings.ProxyType = Settings.ProxyTypeEnum.SystemProxy;
            // The trimmed address and the port are stored even when the manual proxy is not
            // chosen.
            Settings.ProxyAddress = txtProxyAddress.Text.Trim();
            Settings.ProxyPort = (int)numProxyPort.Value;
            Settings.Save();
            // Setting DialogResult on a modal dialog closes it.
            DialogResult = DialogResult.OK;
        }
    }
}
