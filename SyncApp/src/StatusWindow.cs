using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyncApp
{
    /// <summary>
    /// The status of one device: a message and the progress of the current transfer. MainForm
    /// calls it on the UI thread and replaces it once WasClosed is set.
    /// </summary>
    internal class StatusWindow : Form
    {
        private Label _lblMessage = new Label() { Location = new Point(12, 12), Size = new Size(336, 40) };
        private ProgressBar _progress = new ProgressBar() { Location = new Point(12, 56), Size = new Size(336, 20), Visible = false };
        private Label _lblProgress = new Label() { Location = new Point(12, 80), Size = new Size(336, 20), Visible = false };

        public StatusWindow()
        {
            Text = string.Format("{0} Sync", Properties.Resources.ProductName);
            Icon = Properties.Resources.activesync;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(360, 110);
            Controls.AddRange(new Control[] { _lblMessage, _progress, _lblProgress });
        }

        public bool WasClosed { get; private set; }

        public void ShowMessage(string message)
        {
            _lblMessage.Text = message;
            _progress.Visible = _lblProgress.Visible = false;
        }

        /// <summary>
        /// A null or empty message keeps the one shown.
        /// </summary>
        public void UpdateProgress(bool isUpload, int counter, int maximum, string message)
        {
            if (!string.IsNullOrEmpty(message))
                _lblMessage.Text = message;
            _progress.Maximum = Math.Max(maximum, 1);
            _progress.Value = Math.Max(0, Math.Min(counter, _progress.Maximum));
            _lblProgress.Text = string.Format("{0} {1} of {2} bytes.", isUpload ? "Uploaded" : "Downloaded", counter, maximum);
            _progress.Visible = _lblProgress.Visible = true;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            WasClosed = true;
            base.OnFormClosed(e);
        }
    }
}
