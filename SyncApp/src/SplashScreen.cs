/*
 * Shows a borderless, top-most white window with the product name in large bold text and
 * "Starting..." along the bottom. A Windows Forms timer, ticking on the UI thread, closes it after
 * 3000 ms.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyncApp
{
    /// <summary>
    /// Shown while the program starts; it closes itself after a few seconds.
    /// </summary>
    internal class SplashScreen : Form
    {
        private Timer _closeTimer = new Timer() { Interval = 3000 };

        public SplashScreen()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.White;
            ClientSize = new Size(360, 140);
            Controls.Add(new Label() { Text = "Starting...", Dock = DockStyle.Bottom, Height = 40, TextAlign = ContentAlignment.MiddleCenter });
            Controls.Add(new Label() { Text = string.Format("{0} Sync App", Properties.Resources.ProductName), Font = new Font(Font.FontFamily, 16, FontStyle.Bold), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            // The timer is stopped before Close so that it cannot tick a second time.
            _closeTimer.Tick += (sender, e) => { _closeTimer.Stop(); Close(); };
            _closeTimer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is not among the form's controls, so it is released here with the form.
            if (disposing)
                _closeTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
