/*
 * Builds a fixed-size dialog in code with the message, a read-only box holding the address, and
 * Copy and Close buttons. ShowUrl opens it without waiting, so the caller goes on at once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyncApp
{
    /// <summary>
    /// Shows a message and an address the user can copy into a browser.
    /// </summary>
    internal class PresentURLForm : Form
    {
        private PresentURLForm(string message, string url)
        {
            Text = string.Format("{0} Sync App", Properties.Resources.ProductName);
            Icon = Properties.Resources.activesync;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 130);
            TextBox txtUrl = new TextBox() { Name = "txtUrl", Text = url, ReadOnly = true, Location = new Point(12, 60), Size = new Size(396, 20) };
            Button btnCopy = new Button() { Text = "Copy", Location = new Point(252, 95) };
            Button btnClose = new Button() { Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(333, 95) };
            // Copy puts the address on the clipboard in one click.
            btnCopy.Click += (sender, e) => Clipboard.SetText(url);
            btnClose.Click += (sender, e) => Close();
            Controls.AddRange(new Control[] { new Label() { Text = message, Location = new Point(12, 12), Size = new Size(396, 44) }, txtUrl, btnCopy, btnClose });
            // Escape closes the dialog the same way as the Close button.
            CancelButton = btnClose;
            // Selecting the address once the dialog is shown lets the user copy it by keyboard
            // straight away.
            Shown += (sender, e) => txtUrl.SelectAll();
        }

        public static void ShowUrl(string message, string url)
        {
            new PresentURLForm(message, url).Show();
        }
    }
}
