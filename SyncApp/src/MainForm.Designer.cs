namespace SyncApp
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.notificationIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.ctxNotification = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuUpdateSoftware = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuTroubleShooting = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuSeperate1 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuVisitWebsite = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuExit = new System.Windows.Forms.ToolStripMenuItem();
            this.lstDevices = new System.Windows.Forms.ListBox();
            this.ctxDeviceList = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuCopyDeviceSerial = new System.Windows.Forms.ToolStripMenuItem();
            this.lblConnectedDevices = new System.Windows.Forms.Label();
            this.lblWhatTransfer = new System.Windows.Forms.Label();
            this.lblCopyright = new System.Windows.Forms.Label();
            this.linkUpdate = new System.Windows.Forms.LinkLabel();
            this.lblVersion = new System.Windows.Forms.Label();
            this.pnlShowText = new System.Windows.Forms.Panel();
            this.pnlClearCredentials = new System.Windows.Forms.Panel();
            this.ctxNotification.SuspendLayout();
            this.ctxDeviceList.SuspendLayout();
            this.SuspendLayout();
            // 
            // notificationIcon
            // 
            this.notificationIcon.ContextMenuStrip = this.ctxNotification;
            this.notificationIcon.Text = "[ProductName] Sync App";
            this.notificationIcon.Visible = true;
            this.notificationIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notificationIcon_MouseClick);
            this.notificationIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notificationIcon_MouseDoubleClick);
            // 
            // ctxNotification
            // 
            this.ctxNotification.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuAbout,
            this.mnuUpdateSoftware,
            this.mnuTroubleShooting,
            this.mnuSettings,
            this.mnuSeperate1,
            this.mnuVisitWebsite,
            this.toolStripMenuItem1,
            this.mnuExit});
            this.ctxNotification.Name = "ctxNotification";
            this.ctxNotification.Size = new System.Drawing.Size(163, 148);
            // 
            // mnuAbout
            // 
            this.mnuAbout.Name = "mnuAbout";
            this.mnuAbout.Size = new System.Drawing.Size(162, 22);
            this.mnuAbout.Text = "About";
            this.mnuAbout.Click += new System.EventHandler(this.mnuAbout_Click);
            // 
            // mnuUpdateSoftware
            // 
            this.mnuUpdateSoftware.Name = "mnuUpdateSoftware";
            this.mnuUpdateSoftware.Size = new System.Drawing.Size(162, 22);
            this.mnuUpdateSoftware.Text = "Update Software";
            this.mnuUpdateSoftware.Click += new System.EventHandler(this.mnuUpdateSoftware_Click);
            // 
            // mnuTroubleShooting
            // 
            this.mnuTroubleShooting.Name = "mnuTroubleShooting";
            this.mnuTroubleShooting.Size = new System.Drawing.Size(162, 22);
            this.mnuTroubleShooting.Text = "Troubleshooting";
            this.mnuTroubleShooting.Click += new System.EventHandler(this.mnuTroubleShooting_Click);
            // 
            // mnuSettings
            // 
            this.mnuSettings.Name = "mnuSettings";
            this.mnuSettings.Size = new System.Drawing.Size(162, 22);
            this.mnuSettings.Text = "Settings";
            this.mnuSettings.Click += new System.EventHandler(this.mnuSettings_Click);
            // 
            // mnuSeperate1
            // 
            this.mnuSeperate1.Name = "mnuSeperate1";
            this.mnuSeperate1.Size = new System.Drawing.Size(159, 6);
            // 
            // mnuVisitWebsite
            // 
            this.mnuVisitWebsite.Name = "mnuVisitWebsite";
            this.mnuVisitWebsite.Size = new System.Drawing.Size(162, 22);
            this.mnuVisitWebsite.Text = "Visit Website";
            this.mnuVisitWebsite.Click += new System.EventHandler(this.mnuVisitWebsite_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(159, 6);
            // 
            // mnuExit
            // 
            this.mnuExit.Name = "mnuExit";
            this.mnuExit.Size = new System.Drawing.Size(162, 22);
            this.mnuExit.Text = "Exit";
            this.mnuExit.Click += new System.EventHandler(this.mnuExit_Click);
            // 
            // lstDevices
            // 
            this.lstDevices.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstDevices.ContextMenuStrip = this.ctxDeviceList;
            this.lstDevices.ForeColor = System.Drawing.Color.FromArgb(109, 110, 113);
            this.lstDevices.FormattingEnabled = true;
            this.lstDevices.Location = new System.Drawing.Point(12, 164);
            this.lstDevices.Name = "lstDevices";
            this.lstDevices.Size = new System.Drawing.Size(403, 56);
            this.lstDevices.TabIndex = 2;
            // 
            // ctxDeviceList
            // 
            this.ctxDeviceList.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuCopyDeviceSerial});
            this.ctxDeviceList.Name = "ctxDeviceList";
            this.ctxDeviceList.Size = new System.Drawing.Size(181, 48);
            this.ctxDeviceList.Opening += new System.ComponentModel.CancelEventHandler(this.ctxDeviceList_Opening);
            // 
            // mnuCopyDeviceSerial
            // 
            this.mnuCopyDeviceSerial.Name = "mnuCopyDeviceSerial";
            this.mnuCopyDeviceSerial.Size = new System.Drawing.Size(180, 22);
            this.mnuCopyDeviceSerial.Text = "Copy Serial Number";
            this.mnuCopyDeviceSerial.Click += new System.EventHandler(this.mnuCopyDeviceSerial_Click);
            // 
            // lblConnectedDevices
            // 
            this.lblConnectedDevices.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblConnectedDevices.AutoSize = true;
            this.lblConnectedDevices.BackColor = System.Drawing.Color.Transparent;
            this.lblConnectedDevices.ForeColor = System.Drawing.Color.FromArgb(109, 110, 113);
            this.lblConnectedDevices.Location = new System.Drawing.Point(9, 145);
            this.lblConnectedDevices.Name = "lblConnectedDevices";
            this.lblConnectedDevices.Size = new System.Drawing.Size(101, 13);
            this.lblConnectedDevices.TabIndex = 3;
            this.lblConnectedDevices.Text = "Connected Devices";
            // 
            // lblWhatTransfer
            // 
            this.lblWhatTransfer.AutoSize = true;
            this.lblWhatTransfer.Location = new System.Drawing.Point(9, 49);
            this.lblWhatTransfer.Name = "lblWhatTransfer";
            this.lblWhatTransfer.Size = new System.Drawing.Size(0, 13);
            this.lblWhatTransfer.TabIndex = 1;
            // 
            // lblCopyright
            // 
            this.lblCopyright.BackColor = System.Drawing.Color.Transparent;
            this.lblCopyright.ForeColor = System.Drawing.Color.FromArgb(109, 110, 113);
            this.lblCopyright.Location = new System.Drawing.Point(190, 240);
            this.lblCopyright.Name = "lblCopyright";
            this.lblCopyright.Size = new System.Drawing.Size(225, 14);
            this.lblCopyright.TabIndex = 1;
            this.lblCopyright.Text = "Copyright Northwind Devices 2011";
            this.lblCopyright.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // linkUpdate
            // 
            this.linkUpdate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.linkUpdate.BackColor = System.Drawing.Color.Transparent;
            this.linkUpdate.ForeColor = System.Drawing.Color.FromArgb(109, 110, 113);
            this.linkUpdate.LinkArea = new System.Windows.Forms.LinkArea(59, 4);
            this.linkUpdate.LinkColor = System.Drawing.Color.FromArgb(37, 170, 229);
            this.linkUpdate.Location = new System.Drawing.Point(12, 227);
            this.linkUpdate.Name = "linkUpdate";
            this.linkUpdate.Size = new System.Drawing.Size(276, 39);
            this.linkUpdate.TabIndex = 5;
            this.linkUpdate.TabStop = true;
            this.linkUpdate.Text = "Last update check on 2011/06/21 14:31\r\nTo check now, click here.";
            this.linkUpdate.UseCompatibleTextRendering = true;
            this.linkUpdate.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkUpdate_LinkClicked);
            // 
            // lblVersion
            // 
            this.lblVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.lblVersion.BackColor = System.Drawing.Color.Transparent;
            this.lblVersion.ForeColor = System.Drawing.Color.FromArgb(109, 110, 113);
            this.lblVersion.Location = new System.Drawing.Point(275, 226);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(140, 14);
            this.lblVersion.TabIndex = 1;
            this.lblVersion.Text = "Version 1.0";
            this.lblVersion.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // pnlShowText
            // 
            this.pnlShowText.BackColor = System.Drawing.Color.Transparent;
            this.pnlShowText.Location = new System.Drawing.Point(30, 34);
            this.pnlShowText.Name = "pnlShowText";
            this.pnlShowText.Size = new System.Drawing.Size(18, 18);
            this.pnlShowText.TabIndex = 6;
            this.pnlShowText.Click += new System.EventHandler(this.pnlShowText_Click);
            // 
            // pnlClearCredentials
            // 
            this.pnlClearCredentials.BackColor = System.Drawing.Color.Transparent;
            this.pnlClearCredentials.Location = new System.Drawing.Point(21, 81);
            this.pnlClearCredentials.Name = "pnlClearCredentials";
            this.pnlClearCredentials.Size = new System.Drawing.Size(18, 18);
            this.pnlClearCredentials.TabIndex = 7;
            this.pnlClearCredentials.Click += new System.EventHandler(this.pnlClearCredentials_Click);
            // 
            // MainForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.ClientSize = new System.Drawing.Size(427, 268);
            this.Controls.Add(this.pnlClearCredentials);
            this.Controls.Add(this.lblCopyright);
            this.Controls.Add(this.lblWhatTransfer);
            this.Controls.Add(this.pnlShowText);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.lstDevices);
            this.Controls.Add(this.lblConnectedDevices);
            this.Controls.Add(this.linkUpdate);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "About";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Activated += new System.EventHandler(this.MainForm_Activated);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ctxNotification.ResumeLayout(false);
            this.ctxDeviceList.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.NotifyIcon notificationIcon;
        private System.Windows.Forms.ContextMenuStrip ctxNotification;
        private System.Windows.Forms.ToolStripMenuItem mnuAbout;
        private System.Windows.Forms.ToolStripSeparator mnuSeperate1;
        private System.Windows.Forms.ToolStripMenuItem mnuExit;
        private System.Windows.Forms.ToolStripMenuItem mnuUpdateSoftware;
        private System.Windows.Forms.ListBox lstDevices;
        private System.Windows.Forms.Label lblConnectedDevices;
        private System.Windows.Forms.Label lblWhatTransfer;
        private System.Windows.Forms.Label lblCopyright;
        private System.Windows.Forms.LinkLabel linkUpdate;
        private System.Windows.Forms.ToolStripMenuItem mnuVisitWebsite;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.Label lblVersion;
        private System.Windows.Forms.ToolStripMenuItem mnuTroubleShooting;
        private System.Windows.Forms.Panel pnlShowText;
        private System.Windows.Forms.Panel pnlClearCredentials;
        private System.Windows.Forms.ToolStripMenuItem mnuSettings;
        private System.Windows.Forms.ContextMenuStrip ctxDeviceList;
        private System.Windows.Forms.ToolStripMenuItem mnuCopyDeviceSerial;
    }
}
