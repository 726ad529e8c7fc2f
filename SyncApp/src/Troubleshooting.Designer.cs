namespace SyncApp
{
    partial class Troubleshooting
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

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Troubleshooting));
            this.lblInstructions = new System.Windows.Forms.Label();
            this.btnStartTest = new System.Windows.Forms.Button();
            this.listTestSuccess = new System.Windows.Forms.ListView();
            this.colName = new System.Windows.Forms.ColumnHeader();
            this.colMessage = new System.Windows.Forms.ColumnHeader();
            this.imgIcons = new System.Windows.Forms.ImageList(this.components);
            this.progNetwork = new System.Windows.Forms.ProgressBar();
            this.lblProgress = new System.Windows.Forms.Label();
            this.grpNetwork = new System.Windows.Forms.GroupBox();
            this.grpSupportData = new System.Windows.Forms.GroupBox();
            this.chkProxyInfo = new System.Windows.Forms.CheckBox();
            this.chkHIDInfo = new System.Windows.Forms.CheckBox();
            this.chkAntivirusInformation = new System.Windows.Forms.CheckBox();
            this.btnSendEmail = new System.Windows.Forms.Button();
            this.chkTestResults = new System.Windows.Forms.CheckBox();
            this.chkStartupInfo = new System.Windows.Forms.CheckBox();
            this.chkProcessInfo = new System.Windows.Forms.CheckBox();
            this.chkOSInfo = new System.Windows.Forms.CheckBox();
            this.lblSupportEmail = new System.Windows.Forms.Label();
            this.grpProxyInfo = new System.Windows.Forms.GroupBox();
            this.lblProxyLegend = new System.Windows.Forms.Label();
            this.lblProxyAuth = new System.Windows.Forms.Label();
            this.lblProxyType = new System.Windows.Forms.Label();
            this.lblProxyTypeHeading = new System.Windows.Forms.Label();
            this.lblProxyAuthHeader = new System.Windows.Forms.Label();
            this.lblProxyInfo = new System.Windows.Forms.Label();
            this.lblProxyInfoHeader = new System.Windows.Forms.Label();
            this.btnSettings = new System.Windows.Forms.Button();
            this.btnRefreshProxy = new System.Windows.Forms.Button();
            this.chkLogInformation = new System.Windows.Forms.CheckBox();
            this.grpNetwork.SuspendLayout();
            this.grpSupportData.SuspendLayout();
            this.grpProxyInfo.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblInstructions
            // 
            this.lblInstructions.AutoSize = true;
            this.lblInstructions.Location = new System.Drawing.Point(6, 28);
            this.lblInstructions.Name = "lblInstructions";
            this.lblInstructions.Size = new System.Drawing.Size(460, 13);
            this.lblInstructions.TabIndex = 0;
            this.lblInstructions.Text = "The network diagnostic test might take a minute or two to run once activated. Please be patient.";
            // 
            // btnStartTest
            // 
            this.btnStartTest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnStartTest.Location = new System.Drawing.Point(604, 23);
            this.btnStartTest.Name = "btnStartTest";
            this.btnStartTest.Size = new System.Drawing.Size(75, 23);
            this.btnStartTest.TabIndex = 1;
            this.btnStartTest.Text = "Start Test";
            this.btnStartTest.UseVisualStyleBackColor = true;
            this.btnStartTest.Click += new System.EventHandler(this.btnStartTest_Click);
            // 
            // listTestSuccess
            // 
            this.listTestSuccess.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.listTestSuccess.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colName,
            this.colMessage});
            this.listTestSuccess.Location = new System.Drawing.Point(6, 98);
            this.listTestSuccess.MultiSelect = false;
            this.listTestSuccess.Name = "listTestSuccess";
            this.listTestSuccess.Size = new System.Drawing.Size(673, 164);
            this.listTestSuccess.SmallImageList = this.imgIcons;
            this.listTestSuccess.TabIndex = 4;
            this.listTestSuccess.UseCompatibleStateImageBehavior = false;
            this.listTestSuccess.View = System.Windows.Forms.View.Details;
            // 
            // colName
            // 
            this.colName.Text = "Name";
            this.colName.Width = 171;
            // 
            // colMessage
            // 
            this.colMessage.Text = "Message";
            this.colMessage.Width = 458;
            // 
            // imgIcons
            // 
            this.imgIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgIcons.ImageStream")));
            this.imgIcons.TransparentColor = System.Drawing.Color.Transparent;
            this.imgIcons.Images.SetKeyName(0, "notest.png");
            this.imgIcons.Images.SetKeyName(1, "successtest.png");
            this.imgIcons.Images.SetKeyName(2, "failtest.png");
            // 
            // progNetwork
            // 
            this.progNetwork.Location = new System.Drawing.Point(6, 69);
            this.progNetwork.Name = "progNetwork";
            this.progNetwork.Size = new System.Drawing.Size(673, 23);
            this.progNetwork.TabIndex = 3;
            // 
            // lblProgress
            // 
            this.lblProgress.AutoSize = true;
            this.lblProgress.Location = new System.Drawing.Point(6, 53);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(0, 13);
            this.lblProgress.TabIndex = 2;
            // 
            // grpNetwork
            // 
            this.grpNetwork.Controls.Add(this.listTestSuccess);
            this.grpNetwork.Controls.Add(this.btnStartTest);
            this.grpNetwork.Controls.Add(this.lblProgress);
            this.grpNetwork.Controls.Add(this.progNetwork);
            this.grpNetwork.Controls.Add(this.lblInstructions);
            this.grpNetwork.Location = new System.Drawing.Point(12, 12);
            this.grpNetwork.Name = "grpNetwork";
            this.grpNetwork.Size = new System.Drawing.Size(685, 268);
            this.grpNetwork.TabIndex = 0;
            this.grpNetwork.TabStop = false;
            this.grpNetwork.Text = "Network Diagnostics";
            // 
            // grpSupportData
            // 
            this.grpSupportData.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.grpSupportData.Controls.Add(this.chkLogInformation);
            this.grpSupportData.Controls.Add(this.chkProxyInfo);
            this.grpSupportData.Controls.Add(this.chkHIDInfo);
            this.grpSupportData.Controls.Add(this.chkAntivirusInformation);
            this.grpSupportData.Controls.Add(this.btnSendEmail);
            this.grpSupportData.Controls.Add(this.chkTestResults);
            this.grpSupportData.Controls.Add(this.chkStartupInfo);
            this.grpSupportData.Controls.Add(this.chkProcessInfo);
            this.grpSupportData.Controls.Add(this.chkOSInfo);
            this.grpSupportData.Controls.Add(this.lblSupportEmail);
            this.grpSupportData.Location = new System.Drawing.Point(12, 365);
            this.grpSupportData.Name = "grpSupportData";
            this.grpSupportData.Size = new System.Drawing.Size(685, 115);
            this.grpSupportData.TabIndex = 2;
            this.grpSupportData.TabStop = false;
            this.grpSupportData.Text = "Support Email";
            // 
            // chkProxyInfo
            // 
            this.chkProxyInfo.AutoSize = true;
            this.chkProxyInfo.Checked = true;
            this.chkProxyInfo.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkProxyInfo.Location = new System.Drawing.Point(430, 54);
            this.chkProxyInfo.Name = "chkProxyInfo";
            this.chkProxyInfo.Size = new System.Drawing.Size(107, 17);
            this.chkProxyInfo.TabIndex = 4;
            this.chkProxyInfo.Text = "Proxy Information";
            this.chkProxyInfo.UseVisualStyleBackColor = true;
            // 
            // chkHIDInfo
            // 
            this.chkHIDInfo.AutoSize = true;
            this.chkHIDInfo.Checked = true;
            this.chkHIDInfo.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkHIDInfo.Location = new System.Drawing.Point(303, 77);
            this.chkHIDInfo.Name = "chkHIDInfo";
            this.chkHIDInfo.Size = new System.Drawing.Size(100, 17);
            this.chkHIDInfo.TabIndex = 7;
            this.chkHIDInfo.Text = "HID Information";
            this.chkHIDInfo.UseVisualStyleBackColor = true;
            // 
            // chkAntivirusInformation
            // 
            this.chkAntivirusInformation.AutoSize = true;
            this.chkAntivirusInformation.Checked = true;
            this.chkAntivirusInformation.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkAntivirusInformation.Location = new System.Drawing.Point(303, 54);
            this.chkAntivirusInformation.Name = "chkAntivirusInformation";
            this.chkAntivirusInformation.Size = new System.Drawing.Size(121, 17);
            this.chkAntivirusInformation.TabIndex = 3;
            this.chkAntivirusInformation.Text = "Antivirus Information";
            this.chkAntivirusInformation.UseVisualStyleBackColor = true;
            // 
            // btnSendEmail
            // 
            this.btnSendEmail.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSendEmail.Location = new System.Drawing.Point(604, 50);
            this.btnSendEmail.Name = "btnSendEmail";
            this.btnSendEmail.Size = new System.Drawing.Size(75, 23);
            this.btnSendEmail.TabIndex = 8;
            this.btnSendEmail.Text = "Copy";
            this.btnSendEmail.UseVisualStyleBackColor = true;
            this.btnSendEmail.Click += new System.EventHandler(this.btnSendEmail_Click);
            // 
            // chkTestResults
            // 
            this.chkTestResults.AutoSize = true;
            this.chkTestResults.Checked = true;
            this.chkTestResults.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkTestResults.Location = new System.Drawing.Point(179, 77);
            this.chkTestResults.Name = "chkTestResults";
            this.chkTestResults.Size = new System.Drawing.Size(85, 17);
            this.chkTestResults.TabIndex = 6;
            this.chkTestResults.Text = "Test Results";
            this.chkTestResults.UseVisualStyleBackColor = true;
            // 
            // chkStartupInfo
            // 
            this.chkStartupInfo.AutoSize = true;
            this.chkStartupInfo.Checked = true;
            this.chkStartupInfo.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkStartupInfo.Location = new System.Drawing.Point(179, 54);
            this.chkStartupInfo.Name = "chkStartupInfo";
            this.chkStartupInfo.Size = new System.Drawing.Size(118, 17);
            this.chkStartupInfo.TabIndex = 2;
            this.chkStartupInfo.Text = "Start-up Information";
            this.chkStartupInfo.UseVisualStyleBackColor = true;
            // 
            // chkProcessInfo
            // 
            this.chkProcessInfo.AutoSize = true;
            this.chkProcessInfo.Checked = true;
            this.chkProcessInfo.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkProcessInfo.Location = new System.Drawing.Point(9, 77);
            this.chkProcessInfo.Name = "chkProcessInfo";
            this.chkProcessInfo.Size = new System.Drawing.Size(118, 17);
            this.chkProcessInfo.TabIndex = 5;
            this.chkProcessInfo.Text = "Running Processes";
            this.chkProcessInfo.UseVisualStyleBackColor = true;
            // 
            // chkOSInfo
            // 
            this.chkOSInfo.AutoSize = true;
            this.chkOSInfo.Checked = true;
            this.chkOSInfo.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkOSInfo.Location = new System.Drawing.Point(9, 54);
            this.chkOSInfo.Name = "chkOSInfo";
            this.chkOSInfo.Size = new System.Drawing.Size(164, 17);
            this.chkOSInfo.TabIndex = 1;
            this.chkOSInfo.Text = "Operating System Information";
            this.chkOSInfo.UseVisualStyleBackColor = true;
            // 
            // lblSupportEmail
            // 
            this.lblSupportEmail.AutoSize = true;
            this.lblSupportEmail.Location = new System.Drawing.Point(6, 18);
            this.lblSupportEmail.MaximumSize = new System.Drawing.Size(670, 0);
            this.lblSupportEmail.Name = "lblSupportEmail";
            this.lblSupportEmail.Size = new System.Drawing.Size(668, 26);
            this.lblSupportEmail.TabIndex = 0;
            this.lblSupportEmail.Text = "To aid us in assisting you we need as much information as we can get. Please select what you would like to share, click the copy button and send it in an email to support@helpdesk.example.";
            // 
            // grpProxyInfo
            // 
            this.grpProxyInfo.Controls.Add(this.lblProxyLegend);
            this.grpProxyInfo.Controls.Add(this.lblProxyAuth);
            this.grpProxyInfo.Controls.Add(this.lblProxyType);
            this.grpProxyInfo.Controls.Add(this.lblProxyTypeHeading);
            this.grpProxyInfo.Controls.Add(this.lblProxyAuthHeader);
            this.grpProxyInfo.Controls.Add(this.lblProxyInfo);
            this.grpProxyInfo.Controls.Add(this.lblProxyInfoHeader);
            this.grpProxyInfo.Controls.Add(this.btnSettings);
            this.grpProxyInfo.Controls.Add(this.btnRefreshProxy);
            this.grpProxyInfo.Location = new System.Drawing.Point(12, 286);
            this.grpProxyInfo.Name = "grpProxyInfo";
            this.grpProxyInfo.Size = new System.Drawing.Size(685, 73);
            this.grpProxyInfo.TabIndex = 1;
            this.grpProxyInfo.TabStop = false;
            this.grpProxyInfo.Text = "Proxy Information";
            // 
            // lblProxyLegend
            // 
            this.lblProxyLegend.AutoSize = true;
            this.lblProxyLegend.Location = new System.Drawing.Point(442, 47);
            this.lblProxyLegend.Name = "lblProxyLegend";
            this.lblProxyLegend.Size = new System.Drawing.Size(237, 13);
            this.lblProxyLegend.TabIndex = 6;
            this.lblProxyLegend.Text = "* indicates existence of username and password.";
            // 
            // lblProxyAuth
            // 
            this.lblProxyAuth.AutoSize = true;
            this.lblProxyAuth.Location = new System.Drawing.Point(66, 47);
            this.lblProxyAuth.Name = "lblProxyAuth";
            this.lblProxyAuth.Size = new System.Drawing.Size(132, 13);
            this.lblProxyAuth.TabIndex = 3;
            this.lblProxyAuth.Text = "No authentication required";
            // 
            // lblProxyType
            // 
            this.lblProxyType.AutoSize = true;
            this.lblProxyType.Location = new System.Drawing.Point(363, 47);
            this.lblProxyType.Name = "lblProxyType";
            this.lblProxyType.Size = new System.Drawing.Size(60, 13);
            this.lblProxyType.TabIndex = 2;
            this.lblProxyType.Text = "Proxy Type";
            // 
            // lblProxyTypeHeading
            // 
            this.lblProxyTypeHeading.AutoSize = true;
            this.lblProxyTypeHeading.Location = new System.Drawing.Point(300, 47);
            this.lblProxyTypeHeading.Name = "lblProxyTypeHeading";
            this.lblProxyTypeHeading.Size = new System.Drawing.Size(63, 13);
            this.lblProxyTypeHeading.TabIndex = 2;
            this.lblProxyTypeHeading.Text = "Proxy Type:";
            // 
            // lblProxyAuthHeader
            // 
            this.lblProxyAuthHeader.AutoSize = true;
            this.lblProxyAuthHeader.Location = new System.Drawing.Point(6, 47);
            this.lblProxyAuthHeader.Name = "lblProxyAuthHeader";
            this.lblProxyAuthHeader.Size = new System.Drawing.Size(61, 13);
            this.lblProxyAuthHeader.TabIndex = 2;
            this.lblProxyAuthHeader.Text = "Proxy Auth:";
            // 
            // lblProxyInfo
            // 
            this.lblProxyInfo.AutoSize = true;
            this.lblProxyInfo.Location = new System.Drawing.Point(66, 24);
            this.lblProxyInfo.Name = "lblProxyInfo";
            this.lblProxyInfo.Size = new System.Drawing.Size(50, 13);
            this.lblProxyInfo.TabIndex = 1;
            this.lblProxyInfo.Text = "No Proxy";
            // 
            // lblProxyInfoHeader
            // 
            this.lblProxyInfoHeader.AutoSize = true;
            this.lblProxyInfoHeader.Location = new System.Drawing.Point(6, 24);
            this.lblProxyInfoHeader.Name = "lblProxyInfoHeader";
            this.lblProxyInfoHeader.Size = new System.Drawing.Size(36, 13);
            this.lblProxyInfoHeader.TabIndex = 0;
            this.lblProxyInfoHeader.Text = "Proxy:";
            // 
            // btnSettings
            // 
            this.btnSettings.Location = new System.Drawing.Point(523, 19);
            this.btnSettings.Name = "btnSettings";
            this.btnSettings.Size = new System.Drawing.Size(75, 23);
            this.btnSettings.TabIndex = 4;
            this.btnSettings.Text = "Settings";
            this.btnSettings.UseVisualStyleBackColor = true;
            this.btnSettings.Click += new System.EventHandler(this.btnSettings_Click);
            // 
            // btnRefreshProxy
            // 
            this.btnRefreshProxy.Location = new System.Drawing.Point(604, 19);
            this.btnRefreshProxy.Name = "btnRefreshProxy";
            this.btnRefreshProxy.Size = new System.Drawing.Size(75, 23);
            this.btnRefreshProxy.TabIndex = 5;
            this.btnRefreshProxy.Text = "Refresh";
            this.btnRefreshProxy.UseVisualStyleBackColor = true;
            this.btnRefreshProxy.Click += new System.EventHandler(this.btnRefreshProxy_Click);
            // 
            // chkLogInformation
            // 
            this.chkLogInformation.AutoSize = true;
            this.chkLogInformation.Checked = true;
            this.chkLogInformation.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkLogInformation.Location = new System.Drawing.Point(430, 77);
            this.chkLogInformation.Name = "chkLogInformation";
            this.chkLogInformation.Size = new System.Drawing.Size(99, 17);
            this.chkLogInformation.TabIndex = 4;
            this.chkLogInformation.Text = "Log Information";
            this.chkLogInformation.UseVisualStyleBackColor = true;
            // 
            // Troubleshooting
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(709, 491);
            this.Controls.Add(this.grpProxyInfo);
            this.Controls.Add(this.grpSupportData);
            this.Controls.Add(this.grpNetwork);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Troubleshooting";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Troubleshooting";
            this.Load += new System.EventHandler(this.Troubleshooting_Load);
            this.grpNetwork.ResumeLayout(false);
            this.grpNetwork.PerformLayout();
            this.grpSupportData.ResumeLayout(false);
            this.grpSupportData.PerformLayout();
            this.grpProxyInfo.ResumeLayout(false);
            this.grpProxyInfo.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label lblInstructions;
        private System.Windows.Forms.Button btnStartTest;
        private System.Windows.Forms.ListView listTestSuccess;
        private System.Windows.Forms.ProgressBar progNetwork;
        private System.Windows.Forms.Label lblProgress;
        private System.Windows.Forms.ColumnHeader colName;
        private System.Windows.Forms.ColumnHeader colMessage;
        private System.Windows.Forms.ImageList imgIcons;
        private System.Windows.Forms.GroupBox grpNetwork;
        private System.Windows.Forms.GroupBox grpSupportData;
        private System.Windows.Forms.CheckBox chkAntivirusInformation;
        private System.Windows.Forms.Button btnSendEmail;
        private System.Windows.Forms.CheckBox chkTestResults;
        private System.Windows.Forms.CheckBox chkStartupInfo;
        private System.Windows.Forms.CheckBox chkProcessInfo;
        private System.Windows.Forms.CheckBox chkOSInfo;
        private System.Windows.Forms.Label lblSupportEmail;
        private System.Windows.Forms.CheckBox chkHIDInfo;
        private System.Windows.Forms.CheckBox chkProxyInfo;
        private System.Windows.Forms.GroupBox grpProxyInfo;
        private System.Windows.Forms.Label lblProxyLegend;
        private System.Windows.Forms.Label lblProxyAuth;
        private System.Windows.Forms.Label lblProxyAuthHeader;
        private System.Windows.Forms.Label lblProxyInfo;
        private System.Windows.Forms.Label lblProxyInfoHeader;
        private System.Windows.Forms.Button btnRefreshProxy;
        private System.Windows.Forms.Button btnSettings;
        private System.Windows.Forms.Label lblProxyType;
        private System.Windows.Forms.Label lblProxyTypeHeading;
        private System.Windows.Forms.CheckBox chkLogInformation;
    }
}
