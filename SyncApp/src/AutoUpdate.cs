using System;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SyncApp.Logging;
using SyncApp.Proxy.Authentication;

namespace SyncApp
{
    /// <summary>
    /// Asks the update address (setting UpdateAddress) for the newest version. The file there
    /// holds two lines: the newest version, e.g. "1.2.0", and the address to get it from. Called
    /// from thread-pool and server threads; what the user is told goes through the UI thread's
    /// context taken by SetLog, and without one it is only logged.
    /// </summary>
    internal static class AutoUpdate
    {
        private static ILog s_log;
        private static SynchronizationContext s_context;
        private static readonly object s_checking = new object();

        public static string CurrentVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        /// <summary>
        /// The time of the last check that succeeded.
        /// </summary>
        public static DateTime LastCheckedForUpdate
        {
            get { return Properties.Settings.Default.LastUpdateCheckTime; }
        }

        /// <summary>
        /// Set when the last check failed, cleared when one succeeds.
        /// </summary>
        public static bool AutoUpdateRecentlyFailed { get; private set; }

        public static void SetLog(ILog log)
        {
            s_log = log;
            s_context = SynchronizationContext.Current as WindowsFormsSynchronizationContext;
        }

        public static void Check()
        {
            Check(false);
        }

        /// <summary>
        /// When the user asked, a proxy may prompt for credentials and the user is also told when
        /// there is no newer version or the check failed. A check asked for while one runs is
        /// dropped.
        /// </summary>
        public static void Check(bool userAsked)
        {
            if (!Monitor.TryEnter(s_checking))
                return;
            try
            {
                string content = null;
                using (WebClient wc = new WebClient())
                    MyAuthenticationManager.AssignProxyDetails(wc, userAsked, new Uri(Properties.Settings.Default.UpdateAddress), (web, uri) => content = web.DownloadString(uri));
                string[] lines = content.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Version newest = new Version(lines[0].Trim());
                string url = lines[1].Trim();

                AutoUpdateRecentlyFailed = false;
                Properties.Settings.Default.LastUpdateCheckTime = DateTime.Now;
                Properties.Settings.Default.Save();
                if (Normalize(newest) > Normalize(new Version(CurrentVersion)))
                {
                    Log(LogLevel.Info, string.Format("Update check: version {0} is available from {1}", newest, url));
                    ToUser(() => PresentURLForm.ShowUrl(string.Format("A newer version ({0}) of the sync application is available.\r\nPlease download it from the link below.", newest), url));
                }
                else
                {
                    Log(LogLevel.Info, string.Format("Update check: version {0} is up to date.", CurrentVersion));
                    if (userAsked)
                        ToUser(() => MessageBox.Show(string.Format("You have the newest version ({0}) of the sync application.", CurrentVersion), "Auto Update"));
                }
            }
            catch (Exception e)
            {
                AutoUpdateRecentlyFailed = true;
                Log(LogLevel.Error, "Update check failed: " + e.Message);
                if (userAsked)
                    ToUser(() => MessageBox.Show("The update check failed: " + e.Message, "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Warning));
            }
            finally
            {
                Monitor.Exit(s_checking);
            }
        }

        /// <summary>
        /// Missing parts count as 0, so 1.2 and 1.2.0 are the same version.
        /// </summary>
        private static Version Normalize(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        private static void ToUser(Action show)
        {
            if (s_context != null)
                s_context.Post(state => show(), null);
        }

        private static void Log(LogLevel level, string message)
        {
            if (s_log != null)
                s_log.Log(level, message);
        }
    }
}
