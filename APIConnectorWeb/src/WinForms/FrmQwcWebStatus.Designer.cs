namespace APIConnectorWeb.WinForms
{
    partial class FrmQwcWebStatus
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmQwcWebStatus));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.lblOpenInBrowser = new System.Windows.Forms.LinkLabel();
            this.lblStatus = new System.Windows.Forms.Label();
            this.llViewHelp = new System.Windows.Forms.LinkLabel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.pictureBox8 = new System.Windows.Forms.PictureBox();
            this.lblOpenExplorer = new System.Windows.Forms.LinkLabel();
            this.lblRunningFrom = new System.Windows.Forms.Label();
            this.llViewStartupLog = new System.Windows.Forms.LinkLabel();
            this.lblEngineVersion = new System.Windows.Forms.Label();
            this.llProductWebsite = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.lblError = new System.Windows.Forms.Label();
            this.llErrorAccessingWebServer = new System.Windows.Forms.LinkLabel();
            this.llAttemptToFix = new System.Windows.Forms.LinkLabel();
            this.toolTipForPaths = new System.Windows.Forms.ToolTip(this.components);
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox8)).BeginInit();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "Garvovex Web Connectors";
            this.notifyIcon1.Visible = true;
            // 
            // lblOpenInBrowser
            // 
            this.lblOpenInBrowser.AutoSize = true;
            this.lblOpenInBrowser.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblOpenInBrowser.Location = new System.Drawing.Point(150, 152);
            this.lblOpenInBrowser.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.lblOpenInBrowser.Name = "lblOpenInBrowser";
            this.lblOpenInBrowser.Size = new System.Drawing.Size(251, 26);
            this.lblOpenInBrowser.TabIndex = 2;
            this.lblOpenInBrowser.TabStop = true;
            this.lblOpenInBrowser.Text = "(open in default browser)";
            // 
            // lblStatus
            // 
            this.lblStatus.AutoEllipsis = true;
            this.lblStatus.AutoSize = true;
            this.lblStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblStatus.Location = new System.Drawing.Point(24, 152);
            this.lblStatus.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.lblStatus.MaximumSize = new System.Drawing.Size(1120, 25);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(76, 25);
            this.lblStatus.TabIndex = 3;
            this.lblStatus.Text = "label1";
            // 
            // llViewHelp
            // 
            this.llViewHelp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.llViewHelp.AutoSize = true;
            this.llViewHelp.Location = new System.Drawing.Point(24, 356);
            this.llViewHelp.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.llViewHelp.Name = "llViewHelp";
            this.llViewHelp.Size = new System.Drawing.Size(211, 25);
            this.llViewHelp.TabIndex = 2;
            this.llViewHelp.TabStop = true;
            this.llViewHelp.Text = "View documentation.";
            this.llViewHelp.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llViewHelp_LinkClicked);
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.White;
            this.panel1.Controls.Add(this.pictureBox8);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Margin = new System.Windows.Forms.Padding(6, 6, 6, 6);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(1378, 123);
            this.panel1.TabIndex = 4;
            // 
            // pictureBox8
            // 
            this.pictureBox8.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pictureBox8.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox8.Image")));
            this.pictureBox8.Location = new System.Drawing.Point(0, 0);
            this.pictureBox8.Margin = new System.Windows.Forms.Padding(6, 6, 6, 6);
            this.pictureBox8.Name = "pictureBox8";
            this.pictureBox8.Size = new System.Drawing.Size(587, 123);
            this.pictureBox8.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox8.TabIndex = 2;
            this.pictureBox8.TabStop = false;
            this.pictureBox8.Click += new System.EventHandler(this.pictureBox8_Click);
            // 
            // lblOpenExplorer
            // 
            this.lblOpenExplorer.AutoSize = true;
            this.lblOpenExplorer.Location = new System.Drawing.Point(174, 194);
            this.lblOpenExplorer.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.lblOpenExplorer.Name = "lblOpenExplorer";
            this.lblOpenExplorer.Size = new System.Drawing.Size(134, 25);
            this.lblOpenExplorer.TabIndex = 2;
            this.lblOpenExplorer.TabStop = true;
            this.lblOpenExplorer.Text = "(open folder)";
            this.lblOpenExplorer.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblRunningFrom_LinkClicked);
            // 
            // lblRunningFrom
            // 
            this.lblRunningFrom.AutoEllipsis = true;
            this.lblRunningFrom.AutoSize = true;
            this.lblRunningFrom.Location = new System.Drawing.Point(24, 194);
            this.lblRunningFrom.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.lblRunningFrom.MaximumSize = new System.Drawing.Size(1200, 25);
            this.lblRunningFrom.Name = "lblRunningFrom";
            this.lblRunningFrom.Size = new System.Drawing.Size(70, 25);
            this.lblRunningFrom.TabIndex = 3;
            this.lblRunningFrom.Text = "label1";
            // 
            // llViewStartupLog
            // 
            this.llViewStartupLog.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.llViewStartupLog.AutoSize = true;
            this.llViewStartupLog.Location = new System.Drawing.Point(24, 313);
            this.llViewStartupLog.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.llViewStartupLog.Name = "llViewStartupLog";
            this.llViewStartupLog.Size = new System.Drawing.Size(171, 25);
            this.llViewStartupLog.TabIndex = 2;
            this.llViewStartupLog.TabStop = true;
            this.llViewStartupLog.Text = "View startup log.";
            this.llViewStartupLog.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llViewStartupLog_LinkClicked);
            // 
            // lblEngineVersion
            // 
            this.lblEngineVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblEngineVersion.AutoSize = true;
            this.lblEngineVersion.Location = new System.Drawing.Point(24, 492);
            this.lblEngineVersion.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.lblEngineVersion.Name = "lblEngineVersion";
            this.lblEngineVersion.Size = new System.Drawing.Size(85, 25);
            this.lblEngineVersion.TabIndex = 7;
            this.lblEngineVersion.Text = "Version";
            // 
            // llProductWebsite
            // 
            this.llProductWebsite.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.llProductWebsite.AutoSize = true;
            this.llProductWebsite.Location = new System.Drawing.Point(24, 448);
            this.llProductWebsite.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.llProductWebsite.Name = "llProductWebsite";
            this.llProductWebsite.Size = new System.Drawing.Size(581, 25);
            this.llProductWebsite.TabIndex = 8;
            this.llProductWebsite.Text = "Product website: " + APIConnectorInterfaces.CONSTS.ProductUrl;
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(24, 404);
            this.label1.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(423, 25);
            this.label1.TabIndex = 9;
            this.label1.Text = "Copyright ©2020 Garvovex, All Rights Reserved.";
            // 
            // lblError
            // 
            this.lblError.AutoSize = true;
            this.lblError.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblError.Location = new System.Drawing.Point(24, 238);
            this.lblError.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.lblError.Name = "lblError";
            this.lblError.Size = new System.Drawing.Size(72, 26);
            this.lblError.TabIndex = 3;
            this.lblError.Text = "Error:";
            this.lblError.Visible = false;
            // 
            // llErrorAccessingWebServer
            // 
            this.llErrorAccessingWebServer.AutoSize = true;
            this.llErrorAccessingWebServer.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.llErrorAccessingWebServer.Location = new System.Drawing.Point(150, 238);
            this.llErrorAccessingWebServer.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.llErrorAccessingWebServer.Name = "llErrorAccessingWebServer";
            this.llErrorAccessingWebServer.Size = new System.Drawing.Size(671, 26);
            this.llErrorAccessingWebServer.TabIndex = 2;
            this.llErrorAccessingWebServer.TabStop = true;
            this.llErrorAccessingWebServer.Text = "There was an error accessing the Garvovex Web Connectors Web Server.";
            this.llErrorAccessingWebServer.Visible = false;
            this.llErrorAccessingWebServer.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llErrorAccessingWebServer_LinkClicked);
            // 
            // llAttemptToFix
            // 
            this.llAttemptToFix.AutoSize = true;
            this.llAttemptToFix.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.llAttemptToFix.Location = new System.Drawing.Point(722, 238);
            this.llAttemptToFix.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.llAttemptToFix.Name = "llAttemptToFix";
            this.llAttemptToFix.Size = new System.Drawing.Size(270, 26);
            this.llAttemptToFix.TabIndex = 2;
            this.llAttemptToFix.TabStop = true;
            this.llAttemptToFix.Text = "Click here to attempt to fix.";
            this.llAttemptToFix.Visible = false;
            this.llAttemptToFix.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llAttemptToFix_LinkClicked);
            // 
            // FrmQwcWebStatus
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1378, 540);
            this.Controls.Add(this.lblEngineVersion);
            this.Controls.Add(this.llProductWebsite);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.llAttemptToFix);
            this.Controls.Add(this.llErrorAccessingWebServer);
            this.Controls.Add(this.lblOpenInBrowser);
            this.Controls.Add(this.lblRunningFrom);
            this.Controls.Add(this.lblError);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.llViewStartupLog);
            this.Controls.Add(this.llViewHelp);
            this.Controls.Add(this.lblOpenExplorer);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(6, 6, 6, 6);
            this.MaximizeBox = false;
            this.Name = "FrmQwcWebStatus";
            this.Text = "API Connector - http://localhost:5555/web/default.html";
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox8)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.LinkLabel lblOpenInBrowser;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.LinkLabel llViewHelp;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.PictureBox pictureBox8;
        private System.Windows.Forms.LinkLabel lblOpenExplorer;
        private System.Windows.Forms.Label lblRunningFrom;
        private System.Windows.Forms.LinkLabel llViewStartupLog;
        private System.Windows.Forms.Label lblEngineVersion;
        private System.Windows.Forms.Label llProductWebsite;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lblError;
        private System.Windows.Forms.LinkLabel llErrorAccessingWebServer;
        private System.Windows.Forms.LinkLabel llAttemptToFix;
        private System.Windows.Forms.ToolTip toolTipForPaths;
    }
}
