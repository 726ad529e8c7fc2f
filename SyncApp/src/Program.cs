/*
 * Starts the Windows Forms sync application. Main reads one command-line switch into the static
 * Silent and Debug flags, refuses to start while another process of the same name runs, installs a
 * handler for UI-thread exceptions, validates the user settings file, and only then runs MainForm.
 * CheckSettings either returns true or ends this launch by restarting or killing the process. The
 * single-instance check can also restore and focus the other instance's window through the user32
 * imports.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Configuration;
using System.IO;
using System.Runtime.InteropServices;

namespace SyncApp
{
    static class Program
    {
        public class ApplicationExitException : Exception
        {
            public ApplicationExitException() : base() { }
        }

        /// <summary>
        /// Win32 window functions, called only from InstanceOfAppAlreadyRunning to bring another
        /// instance to the front.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        internal static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        internal static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool SetFocus(IntPtr hWnd);

        public static bool Silent { get; set; }
        public static bool Debug { get; set; }

        /// <summary>
        /// Standard nCmdShow values for ShowWindowAsync.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;
        private const int SW_SHOWMAXIMIZED = 3;
        private const int SW_SHOWNOACTIVATE = 4;
        private const int SW_RESTORE = 9;
        private const int SW_SHOWDEFAULT = 10;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Only args[0] is examined, case-insensitively, so Silent and Debug can never both be
            // true; "-s -d" sets Silent only.
            Silent = (args.Length > 0 && string.Compare(args[0], "-s", true) == 0);
            Debug = (args.Length > 0 && string.Compare(args[0], "-d", true) == 0);

            // Passing false only detects the other instance without touching its window; a second
            // check after one second lets an exiting instance disappear before this one gives up.
            if (InstanceOfAppAlreadyRunning(false))
            {   // give it a second to see if app is just timing out from OP reboot.
                Thread.Sleep(1000);
                if (InstanceOfAppAlreadyRunning(false))
                {
                    if (!Silent)
                        MessageBox.Show(string.Format("It looks like the {0} synchronisation application is already running.", Properties.Resources.ProductName), "Application Already Running", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // Attached before CheckSettings and MainForm so exceptions on the UI thread from then
            // on reach the error dialog.
            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);

            // A false result means CheckSettings has already restarted or terminated the process,
            // so Main just returns.
            if (!CheckSettings())
                return;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());

        }

        private static bool CheckSettings()
        {
            ConfigurationErrorsException exception;
            try
            {
                // Reload re-reads the settings from disk, and reading LastUpdateCheckTime forces
                // them to be parsed, so a corrupt file throws here rather than later inside the
                // form.
                Properties.Settings.Default.Reload();
                var time = Properties.Settings.Default.LastUpdateCheckTime;
                return true;
            }
            catch( ConfigurationException ex )
            {
                // Mono throws the ConfigurationErrorsException that names the file itself.
                exception = ex.InnerException as ConfigurationErrorsException ?? ex as ConfigurationErrorsException;
                // The file name is needed to delete the file; without one the settings cannot be
                // reset and the process is ended.
                if (exception != null && exception.Filename != null)
                {
                    if (MessageBox.Show("SyncApp has detected that your user settings file has become corrupted. This may be due to a crash or improper exiting of the program. SyncApp must reset your user settings in order to continue.\n\nClick Yes to reset your user settings and continue.\n\nClick No if you wish to attempt manual repair or to rescue information before proceeding.", "Corrupt user settings", MessageBoxButtons.YesNo, MessageBoxIcon.Error ) == DialogResult.Yes)
                    {
                        // Deleting the file makes the restarted process fall back to default
                        // settings; returning false keeps this instance from opening MainForm
                        // while it shuts down.
                        File.Delete(exception.Filename);
                        Application.Restart();
                        return false;
                    }
                    else
                    {
                        // Kill ends the process at once without normal shutdown, leaving the
                        // corrupt file in place for manual repair.
                        Process.GetCurrentProcess().Kill();
                        return false;
                    }
                }
                else
                {
                    MessageBox.Show("SyncApp has detected that your user settings file has become corrupted. This may be due to a crash or improper exiting of the program.\n\n"+ex.Message, "Configuration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Process.GetCurrentProcess().Kill();
                    return false;
                }
            }
        }
    
        static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            ThreadExceptionDialog td = new ThreadExceptionDialog(e.Exception);
            td.Text = "Application Error";
            // In this dialog, the quit choice returns Abort; any other choice leaves the
            // application running after the exception.
            DialogResult drslt = td.ShowDialog();
            if (drslt == DialogResult.Abort)
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Returns true when more than one process shares this process's name, the current one
        /// included.
        /// </summary>
        static bool InstanceOfAppAlreadyRunning(bool showOtherWindow)
        {
            //Get the current process
            Process currentProcess = Process.GetCurrentProcess();
            //Get all processes with the same name running on the local computer.
            Process[] allProcesses = Process.GetProcessesByName(currentProcess.ProcessName);

            if (allProcesses.Length > 1)
            {
                if (showOtherWindow)
                {
                    // Uses whichever of the first two entries is not the current process; with
                    // three or more instances only that one window is brought forward.
                    int otherProcess = allProcesses[0].Id == currentProcess.Id ? 1 : 0;
                    IntPtr hWnd = allProcesses[otherProcess].MainWindowHandle;
                    // A minimized window is restored before it is activated, since activating it
                    // alone would leave it minimized.
                    if (IsIconic(hWnd))     // the program is minimized
                    {   // 'restores' to the last pseudo-tray location...
                        ShowWindowAsync(hWnd, SW_RESTORE);
                    }
                    SetForegroundWindow(hWnd);
                    SetFocus(hWnd);
                }
                return true;
            }
            return false;
        }
    }
}
