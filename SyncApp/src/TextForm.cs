/*
 * Opens a resizable window without waiting, showing the text in a read-only box that fills the
 * window. The text is not wrapped and has scroll bars both ways.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyncApp
{
    /// <summary>
    /// Shows a read-only text, such as the log.
    /// </summary>
    internal class TextForm : Form
    {
        private TextForm(string text)
        {
            Text = string.Format("{0} Sync App", Properties.Resources.ProductName);
            Icon = Properties.Resources.activesync;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(640, 480);
            TextBox txt = new TextBox() { Name = "txtText", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Text = text };
            Controls.Add(txt);
            // Once shown, the caret moves to the end and the box scrolls there, so the last lines
            // of a long text are in view.
            Shown += (sender, e) => { txt.SelectionStart = txt.TextLength; txt.ScrollToCaret(); };
        }

        public static void ShowText(string text)
        {
            new TextForm(text).Show();
        }
    }
}
