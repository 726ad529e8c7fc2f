using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace SyncApp.Logging
{
    /// <summary>
    /// The debug log (-d): each logger opens its own window on the UI thread when it first logs.
    /// Loggers made on other threads use the UI thread of the first logger made on it.
    /// </summary>
    public class WindowLogger : ILog
    {
        private static SynchronizationContext s_UIContext;
        private static int s_Count;
        private Form _Form;
        private TextBox _Text;
        private int _Number;

        public WindowLogger()
        {
            if (SynchronizationContext.Current is WindowsFormsSynchronizationContext)
                s_UIContext = SynchronizationContext.Current;
            _Number = Interlocked.Increment(ref s_Count);
        }

        public void Log(LogLevel logLevel, string message)
        {
            Log(logLevel, message, null);
        }

        public void Log(LogLevel logLevel, string message, byte[] data)
        {
            string line = TextLogger.Format(logLevel, message, data) + "\r\n";
            if (s_UIContext != null)
                s_UIContext.Post(state => Append(line), null);
        }

        private void Append(string line)
        {
            if (_Form == null)
            {
                _Form = new Form() { Text = string.Format("Log {0}", _Number), Size = new Size(700, 400) };
                _Text = new TextBox() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
                _Form.Controls.Add(_Text);
                _Form.Show();
            }
            // A window the user closed stays closed.
            if (!_Form.IsDisposed)
                _Text.AppendText(line);
        }
    }
}
