/*
 * A tray-resident form that watches HID arrivals and removals, keeps one DeviceConnectionManager
 * per device path, and mirrors each manager's callbacks into a per-device StatusWindow, the device
 * list and the progress forms. Hotplug events and the scan in the Load handler both go through
 * ConnectDevice, which creates or reuses a manager, shows its status window and then starts the
 * USB connection; DisconnectDevice reverses those steps. Managers report back through the
 * IEnvironmentManager members, which look up the window by manager and drop updates when there is
 * none. Network availability is kept in a static flag that is pushed to every manager. Update
 * checks run on the thread pool, started by a twelve-hour timer, by the network coming back, or by
 * the menu and link.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using IXVOTO;
using System.Diagnostics;
using System.Net.NetworkInformation;
using SyncApp.Logging;
using SyncApp.Proxy.Authentication;
using SyncApp.Properties;
using System.Reflection;

namespace SyncApp
{
    public partial class MainForm : Form, Interface.IEnvironmentManager
    {
        private Notification _USBNotification;

        /// <summary>
        /// Keyed by the upper-cased device path, so arrival and removal paths that differ only in
        /// case map to one manager. DisconnectDevice leaves the entry in place, so reconnecting the
        /// same path reuses its manager.
        /// </summary>
        private Dictionary<string, DeviceConnectionManager> _Devices;
        private bool _FirstLoad = true;
        /// <summary>
        /// Static so that IsNetworkCurrentlyAvailable can be read without a form instance; the
        /// instance property IsNetworkAvailable returns the same value.
        /// </summary>
        private static bool _NetworkAvailable;
        private SplashScreen _SplashScreen;
        /// <summary>
        /// Its instance is also the lock for _AllProgressForms and _OpenProgressForms, so all three
        /// change together.
        /// </summary>
        private Dictionary<object, ProgressForm> _ProgressForms = new Dictionary<object, ProgressForm>();
        /// <summary>
        /// Keeps the open progress forms in order, so FormNumber can be renumbered when one closes.
        /// </summary>
        private List<ProgressForm> _AllProgressForms = new List<ProgressForm>();
        private System.Threading.Timer _AutoUpdateTimer = null;
        /// <summary>
        /// 12 × 60 × 60 × 1000 = 43,200,000 ms. It is also the base for the 90% check in
        /// AutoUpdateTimerEvent.
        /// </summary>
        private int _AutoUpdateTimerInterval = 12 * 60 * 60 * 1000;
        /// <summary>
        /// One window per manager. Entries are replaced when a window was closed, and removed by
        /// frm_FormClosed.
        /// </summary>
        private Dictionary<DeviceConnectionManager, StatusWindow> _StatusWindows;
        /// <summary>
        /// Set only by CloseAndExit, so that MainForm_FormClosing lets the close go through instead
        /// of hiding the form.
        /// </summary>
        private bool _Exiting;
        private int _OpenProgressForms = 0;

        public MainForm()
        {
            // No splash in silent mode. When one is shown, SplashScreen_FormClosed disposes it and
            // clears the field.
            if (!Program.Silent)
            {
                _SplashScreen = new SplashScreen();
                _SplashScreen.FormClosed += new FormClosedEventHandler(SplashScreen_FormClosed);
                _SplashScreen.Show();
            }
            TextLogger.SetSize(200);
            this.Icon = Resources.activesync;
            _StatusWindows = new Dictionary<DeviceConnectionManager, StatusWindow>();

            MyAuthenticationManager.SetLog(MainForm.GetLog());

            AutoUpdate.SetLog(MainForm.GetLog());
            InitializeComponent();
            // Must follow InitializeComponent, which creates notificationIcon.
            notificationIcon.Icon = Resources.Connected;
            _Devices = new Dictionary<string, DeviceConnectionManager>();
            _USBNotification = new Notification();
            _USBNotification.HIDDeviceAdded += new Notification.NameDelegate(HIDDeviceAdded);
            _USBNotification.HIDDeviceRemoved += new Notification.NameDelegate(HIDDeviceRemoved);

            // Must come after _Devices is created, because SetNetworkAvailability locks on it and
            // locking a null reference throws. When the network is up, this also queues an update
            // check at startup.
            SetNetworkAvailability(NetworkInterface.GetIsNetworkAvailable());
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);

            // Check every 12 hours
            _AutoUpdateTimer = new System.Threading.Timer(AutoUpdateTimerEvent);
            // Both the due time and the period are the interval, so the first tick comes twelve
            // hours after start and then repeats every twelve hours. Ticks run on a thread-pool
            // thread.
            _AutoUpdateTimer.Change(_AutoUpdateTimerInterval, _AutoUpdateTimerInterval);


            FileVersionInfo execVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            // For example, file version 2.3.0 gives "Version 2.3 (XX)", while 2.3.4 gives "Version
            // 2.3.4 (XX)", where XX is Resources.ProductCountryISO.
            if (execVersion.FileBuildPart == 0)
                lblVersion.Text = string.Format("Version {0}.{1} ({2})", execVersion.FileMajorPart, execVersion.FileMinorPart, Resources.ProductCountryISO);
            else
                lblVersion.Text = string.Format("Version {0}.{1}.{2} ({3})", execVersion.FileMajorPart, execVersion.FileMinorPart, execVersion.FileBuildPart, Resources.ProductCountryISO);

            notificationIcon.Text = string.Format("{0} Sync App", Resources.ProductName);
            Text = string.Format("About {0} - {1}", Resources.ProductName, Resources.ProductCountryName);
        }

        public string Version { get { return lblVersion.Text; } }

        /// <summary>
        /// The 0.9 factor gives 38,880,000 ms (10.8 hours). A check made recently by a network
        /// change or the menu therefore postpones this one. The slack also stops a tick that lands
        /// just under twelve hours after the last check from being skipped.
        /// </summary>
        private void AutoUpdateTimerEvent(object state)
        {
            // Are we connected to a network?
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                // Has enough time passed since the last check?
                if ((DateTime.Now - AutoUpdate.LastCheckedForUpdate).TotalMilliseconds >= _AutoUpdateTimerInterval * 0.9)
                    PerformAutoUpdateCheck();
            }
        }

        private void SplashScreen_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_SplashScreen != null)
            {
                _SplashScreen.Dispose();
                _SplashScreen = null;
            }
        }

        /// <summary>
        /// Returns null for a null owner, for example when a callback's sender is not a
        /// DeviceConnectionManager and the `as` cast yields null. This turns every SW* helper into
        /// a no-op for that sender.
        /// </summary>
        private StatusWindow FindStatusWindow(DeviceConnectionManager owner)
        {
            if (owner == null)
                return null;

            lock (_StatusWindows)
            {
                StatusWindow value = null;
                if (_StatusWindows.TryGetValue(owner, out value))
                    return value;
                return null;
            }
        }

        /// <summary>
        /// The dictionary is keyed by manager, so the closed window is found by scanning the
        /// values. Removing it lets the next SWShowStatusWindow build a fresh window.
        /// </summary>
        private void frm_FormClosed(object sender, FormClosedEventArgs e)
        {
            lock (_StatusWindows)
            {
                // Take us out of the dictionary
                DeviceConnectionManager owner = null;
                foreach (var kvp in _StatusWindows)
                {
                    if (kvp.Value == sender)
                    {
                        owner = kvp.Key;
                        break;
                    }
                }

                if (owner != null)
                    _StatusWindows.Remove(owner);
            }
        }

        private void SWShowStatusWindow(DeviceConnectionManager sender)
        {
            // Try find existing status window
            var sw = this.FindStatusWindow(sender);
            // A closed form cannot be shown again, so it is replaced. Remove comes before Add
            // because Add throws on a key that already exists.
            if ((sw == null) || (sw.WasClosed))
            {
                lock (_StatusWindows)
                {
                    _StatusWindows.Remove(sender);
                    sw = new StatusWindow();
                    sw.FormClosed += new FormClosedEventHandler(frm_FormClosed);
                    _StatusWindows.Add(sender, sw);
                }
            }

            lock (sw)
            {
                sw.Show();
                Program.SetForegroundWindow(sw.Handle);
                // Setting TopMost around DoEvents raises the window above others once, without
                // keeping it pinned on top afterwards.
                sw.TopMost = true;
                Application.DoEvents();
                sw.TopMost = false;
            }

        }

        private void SWHideStatusWindow(DeviceConnectionManager sender)
        {
            StatusWindow sw = FindStatusWindow(sender);
            if (sw == null)
                return;

            lock (sw)
            {
                // Close raises FormClosed, and frm_FormClosed then removes the window from
                // _StatusWindows.
                sw.Close();
            }
        }

        private void SWUpdateProgress(DeviceConnectionManager sender, bool isUpload, int counter, int maximum, string message)
        {
            StatusWindow sw = this.FindStatusWindow(sender);
            if (sw == null)
                return;

            lock (sw)
            {
                sw.UpdateProgress(isUpload, counter, maximum, message);
            }
        }

        private void SWUpdateStatus(DeviceConnectionManager sender, string message)
        {
            StatusWindow sw = this.FindStatusWindow(sender);
            if (sw == null)
                return;

            lock (sw)
            {
                sw.ShowMessage(message);
            }
        }

        private void SWNotifyIdle(DeviceConnectionManager sender)
        {
            StatusWindow sw = FindStatusWindow(sender);
            if (sw == null)
                return;

            lock (sw)
            {
                sw.ShowMessage("Sync complete – you can now disconnect your device.");
            }
        }

        private void SWConnectionStatus(DeviceConnectionManager sender, bool deviceConnected, bool serverConected)
        {
            StatusWindow sw = this.FindStatusWindow(sender);

            if (sw == null)
                return;

            lock (sw)
            {
                // Three outcomes: USB and server up gives "Communicating"; USB only gives
                // "connecting to server"; no USB asks for a device, whatever the server flag says.
                if (deviceConnected)
                {
                    if (serverConected)
                        sw.ShowMessage("Communicating with server.");
                    else
                        sw.ShowMessage("Device connected, connecting to server.");
                }
                else
                    sw.ShowMessage("Please connect a device.");
            }
        }

        public static bool IsNetworkCurrentlyAvailable
        {
            get { return _NetworkAvailable; }
        }

        public bool IsNetworkAvailable
        {
            get
            {
                return _NetworkAvailable;
            }
        }

        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // Raised by NetworkChange, usually off the UI thread. The handler is detached in
            // MainForm_FormClosed.
            SetNetworkAvailability(e.IsAvailable);
        }

        private void SetNetworkAvailability(bool isAvailable)
        {
            _NetworkAvailable = isAvailable;
            // Under the lock ConnectDevice adds with, as the change comes on another thread.
            lock (_Devices)
            {
                foreach (var c in _Devices.Values)
                    c.NetworkAvailabilityChanged(isAvailable);
            }

            if (isAvailable)
                PerformAutoUpdateCheck();      // Is the software up to date?
        }

        private void HIDDeviceRemoved(string devicePath)
        {
            // Paths that TripTrackerHidDevice does not recognise are ignored, for removal here and
            // for arrival below.
            if (TripTrackerHidDevice.IsTripTrackerDevicePath(devicePath))
                DisconnectDevice(devicePath);
        }

        private void HIDDeviceAdded(string devicePath)
        {
            if (TripTrackerHidDevice.IsTripTrackerDevicePath(devicePath))
                ConnectDevice(devicePath);
        }

        private void mnuExit_Click(object sender, EventArgs e)
        {
            CloseAndExit();
        }

        private void CloseAndExit()
        {
            // The flag must be set before Close, because FormClosing reads it to decide between
            // hiding and closing.
            _Exiting = true;
            Close();
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Mono's NotifyIcon leaves its tray window to the finalizer, which fails at exit.
            notificationIcon.Visible = false;
            _USBNotification.Dispose();
            // NetworkChange is a static event that holds a reference to this form; detaching it
            // stops managers being notified after they are closed.
            NetworkChange.NetworkAvailabilityChanged -= new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
            foreach (var c in _Devices.Values)
                c.Close();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Picks up devices already attached when the form loads. Later arrivals come through
            // HIDDeviceAdded.
            var devices = TripTrackerHidDevice.GetDevicePaths();
            foreach (var device in devices)
                ConnectDevice(device);

            if (_FirstLoad)
            {
                _FirstLoad = false;
                // Queued: Mono shows the form after Load, undoing a Hide made here.
                this.BeginInvoke(new MethodInvoker(this.Hide));
            }
        }

        private void ConnectDevice(string devicePath)
        {
            if (devicePath == null)
                return;
            // Normalised so that lookups in _Devices match whatever case the notification used.
            devicePath = devicePath.ToUpper();

            DeviceConnectionManager dev = null;
            lock (_Devices)
            {
                if (!_Devices.TryGetValue(devicePath, out dev))
                {
                    // Passing this as the environment manager is how ConnectionStatus,
                    // UpdateProgressBar and the other members below receive the manager's
                    // callbacks.
                    dev = new DeviceConnectionManager(devicePath, this, GetLog());
                    _Devices.Add(devicePath, dev);
                }
            }

            // The window is shown before UsbConnect so that status callbacks raised while
            // connecting find it; without it, the SW* helpers would drop them.
            SWShowStatusWindow(dev);

            dev.UsbConnect();
        }

        private void DisconnectDevice(string devicePath)
        {
            if (devicePath == null)
                return;
            devicePath = devicePath.ToUpper();

            DeviceConnectionManager d = null;
            // An unknown path returns with no effect.
            if (!_Devices.TryGetValue(devicePath, out d))
                return;

            // Disconnects first, then closes the status window, then closes the device's progress
            // forms.
            d.UsbDisconnect();
            SWHideStatusWindow(d);

            CloseAllProgressForms(d);
        }

        private void UpdateConnectedDevices()
        {
            // Rebuilt from scratch on every call. Only managers with IsUsbConnected are listed.
            lstDevices.Items.Clear();

            foreach (var kvp in _Devices)
                if (kvp.Value.IsUsbConnected)
                {
                    // With firmware major version 0, the serial is cut from the path: the 8
                    // characters after "#6&", so "...#6&1A2B3C4D&0..." gives 1A2B3C4D. Data stays
                    // null, which keeps Copy Serial Number disabled. Otherwise the list shows
                    // VersionInfo's serial, formatted with "N" and upper-cased, and stores it in
                    // Data for copying.
                    if (kvp.Value.VersionInfo.FirmwareMajorVersion == 0)
                    {
                        string deviceSerialNumber = kvp.Key.Substring(kvp.Key.IndexOf("#6&") + 3, 8);
                        lstDevices.Items.Add(new ExtendedListItem<string>() { Message = string.Format("Device [{0}] - {1}", deviceSerialNumber, kvp.Value.IsServerConnected ? "Connected to server." : "Not connected to server."), Data = null });
                    }
                    else
                        lstDevices.Items.Add(new ExtendedListItem<string>() { Message = string.Format("Device [{0}] v{2}.{3} - {1}", kvp.Value.VersionInfo.SerialNumber.ToString("N").ToUpper(), kvp.Value.IsServerConnected ? "Connected to server." : "Not connected to server.", kvp.Value.VersionInfo.FirmwareMajorVersion, kvp.Value.VersionInfo.FirmwareMinorVersion), Data = kvp.Value.VersionInfo.SerialNumber.ToString("N").ToUpper() });
                }
        }

        /// <summary>
        /// The ListBox displays ToString, so Message is the visible text and Data carries the value
        /// to copy.
        /// </summary>
        private class ExtendedListItem<T>
        {
            public string Message { get; set; }
            public T Data { get; set; }

            public override string ToString()
            {
                return Message;
            }
        }

        #region IEnvironmentManager Members

        public void ConnectionStatus(object sender, bool usbConnected, bool serverConnected)
        {
            if (!usbConnected && !serverConnected)
                notificationIcon.Icon = Resources.Connected;
            else if (usbConnected && serverConnected)
                notificationIcon.Icon = Resources.Connected;
            else
                notificationIcon.Icon = Resources.Connected;

            // If either the USB or the server link is down, that device's progress forms are
            // closed.
            if (!usbConnected || !serverConnected)
                CloseAllProgressForms(sender as DeviceConnectionManager);

            SWConnectionStatus(sender as DeviceConnectionManager, usbConnected, serverConnected);
            UpdateConnectedDevices();
        }

        public void PostMessage(string title, string message)
        {
        }

        public void UpdateProgressBar(object sender, bool isUpload, int bytesSent, int totalBytes, string displayMessage)
        {
            // Maps bytesSent and totalBytes to the status window's counter and maximum.
            SWUpdateProgress(sender as DeviceConnectionManager, isUpload, bytesSent, totalBytes, displayMessage);
        }

        public void NotifyIdle(object sender)
        {
            SWNotifyIdle(sender as DeviceConnectionManager);
        }

        public void NotifyVersionUpdate(object sender)
        {
            UpdateConnectedDevices();
        }

        #endregion

        private void pForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            ProgressForm toClose = sender as ProgressForm;
            if (toClose == null)
                return;

            lock (_ProgressForms)
            {
                // Each form after the removed one has its FormNumber lowered by one. With three
                // forms, closing the second lowers the third's number by one and closes the gap.
                _OpenProgressForms--;
                int formIndex = _AllProgressForms.IndexOf(toClose);

                _AllProgressForms.RemoveAt(formIndex);

                for (int i = formIndex; i < _AllProgressForms.Count; i++)
                    _AllProgressForms[i].FormNumber -= 1;

                toClose.Dispose();
            }
        }

        private void pForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Runs before pForm_FormClosed and drops the form's keyed entry, found by scanning for
            // the sending form.
            lock (_ProgressForms)
            {
                object key = null;
                foreach (var kvp in _ProgressForms)
                    if (kvp.Value == sender)
                        key = kvp.Key;

                if (key != null)
                    _ProgressForms.Remove(key);
            }
        }

        private void CloseAllProgressForms(DeviceConnectionManager devConn)
        {
            if (devConn == null)
                return;

            lock (_ProgressForms)
            {
                // Only forms whose DataOwner is the given manager are closed; the other devices'
                // forms stay open.
                for (int i = 0; i < _AllProgressForms.Count; i++)
                    if (_AllProgressForms[i].DataOwner == devConn)
                        _AllProgressForms[i].HideAndClose();
            }
        }

        private void CloseEveryProgressForm()
        {
            lock (_ProgressForms)
            {
                for (int i = 0; i < _AllProgressForms.Count; i++)
                    _AllProgressForms[i].HideAndClose();
            }
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            CloseAndExit();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A user close hides the form so it stays in the tray. Other close reasons, and closes
            // started by CloseAndExit, go ahead.
            if (e.CloseReason == CloseReason.UserClosing && !_Exiting)
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        private void mnuAbout_Click(object sender, EventArgs e)
        {
            Show();
            // The designer starts the form Minimized, so showing it alone would leave it
            // minimised.
            WindowState = FormWindowState.Normal;
            // Without a window manager (Xvfb) Mono raises no Activated, which sets the update link.
            MainForm_Activated(sender, e);
        }

        private void notificationIcon_MouseClick(object sender, MouseEventArgs e)
        {
        }

        private void notificationIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            mnuAbout_Click(sender, e);
        }

        private void PerformAutoUpdateCheck()
        {
            // Calls AutoUpdate.Check with no argument on a pool thread, so timer ticks and network
            // events never wait for it.
            ThreadPool.QueueUserWorkItem(new WaitCallback(UpdateCheckWorker));
        }

        private void UpdateCheckWorker(object state)
        {
            AutoUpdate.Check();
        }

        private void linkUpdate_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            PerformUpdateCheck();
        }

        /// <summary>
        /// Peforms the update check.
        /// </summary>
        private static void PerformUpdateCheck()
        {
            // Passes true as the work item's state, unlike the timer path. The message box appears
            // as soon as the check is queued, not when it finishes.
            ThreadPool.QueueUserWorkItem(state => { AutoUpdate.Check((bool)state); }, true);
            MessageBox.Show("The update check has been started and will inform you when a new version is available.", "Auto Update");
        }

        private void MainForm_Activated(object sender, EventArgs e)
        {
            DateTime lastCheck = Properties.Settings.Default.LastUpdateCheckTime;
            linkUpdate.Text = string.Format("Last update check on {0:yyyy/MM/dd HH:mm}\r\nTo check now, click here.", lastCheck);
            // Text.Length - 5 is where the closing "here." starts, and a length of 4 makes just
            // "here" the link, without the full stop.
            linkUpdate.LinkArea = new LinkArea(linkUpdate.Text.Length - 5, 4);
        }

        private void mnuUpdateSoftware_Click(object sender, EventArgs e)
        {
            PerformUpdateCheck();
        }

        private void mnuVisitWebsite_Click(object sender, EventArgs e)
        {
            try
            {
                // If the website cannot be opened, the failure is ignored and no message is shown.
                System.Diagnostics.Process.Start(Resources.ProductWebsite);
            }
            catch
            {
            }
        }

        private void mnuTroubleShooting_Click(object sender, EventArgs e)
        {
            // Shown modally with this form as its argument, and disposed once the dialog closes.
            using (var t = new Troubleshooting(this))
                t.ShowDialog();
        }

        private void mnuSettings_Click(object sender, EventArgs e)
        {
            using (SettingsForm settingform = new SettingsForm())
                settingform.ShowDialog();
        }

        internal static ILog GetLog()
        {
            // Returns a new logger on each call: a WindowLogger in debug mode, otherwise a
            // TextLogger.
            if (Program.Debug)
                return new WindowLogger();
            return new TextLogger();
        }

        private void pnlShowText_Click(object sender, EventArgs e)
        {
            // In debug mode there is no text log to show, so a message is shown instead.
            if (Program.Debug)
            {
                MessageBox.Show("Application running in debug mode. Insert device to show log.");
                return;
            }
            TextForm.ShowText(TextLogger.GetContent());
        }

        private void pnlClearCredentials_Click(object sender, EventArgs e)
        {
            // The default button is No, so pressing Enter does not clear the credentials.
            if (MessageBox.Show("Are you sure you want to clear GPS Log Book Proxy credentials?", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                MyAuthenticationManager.ClearSavedCreedentials();
                MessageBox.Show("Done.");
            }
        }

        private void ctxDeviceList_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The menu is cancelled when nothing is selected. Copy is enabled only for items
            // carrying a serial in Data.
            e.Cancel = (lstDevices.Items.Count == 0) || (lstDevices.SelectedIndex < 0);
            if (!e.Cancel)
            {
                var li = lstDevices.SelectedItem as ExtendedListItem<string>;
                mnuCopyDeviceSerial.Enabled = ((li != null) && (li.Data != null));
            }
        }

        private void mnuCopyDeviceSerial_Click(object sender, EventArgs e)
        {
            var li = lstDevices.SelectedItem as ExtendedListItem<string>;
            if ((li != null) && (li.Data != null))
            {
                try
                {
                    // Clipboard.SetText can throw when another process holds the clipboard; the
                    // error is reported instead of ending the handler.
                    Clipboard.SetText(li.Data);
                }
                catch
                {
                    MessageBox.Show("Could not copy serialnumber to clipboard.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
