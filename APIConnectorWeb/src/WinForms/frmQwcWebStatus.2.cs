/*
 * A small status window for the local web server. On construction it takes the deploy's base URL
 * and probes it with a GET request, sending default network credentials when the deploy uses
 * Windows authentication. It then fills labels, tooltips and the tray text with that URL and the
 * executable's folder. If the probe fails with a parsable web error, hidden controls appear,
 * including a link that offers to delete URL reservations for the deploy's port through NetSh.
 * Minimising hides the taskbar button and shows a tray balloon. The constructor also registers a
 * callback so other code can raise warning balloons from the tray icon.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using APIConnectorInterfaces;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Helpers;
using System.Security.Principal;
using APIConnectorInterfaces.Exceptions;
using APIConnectorWeb.Services.Deploy;

namespace APIConnectorWeb.WinForms
{ 
    /// <summary>
    /// A little windows form that will display the web server status (paths) and
    /// provide a link to help
    /// </summary>
    public class frmQwcWebStatus : Form
    {
        readonly string _url;
        readonly string _runningFrom;
        /// <summary>
        /// Last seen window state; OnClientSizeChanged compares against it so it reacts only to a
        /// state change, not to every size change.
        /// </summary>
        FormWindowState _lastState;
        readonly Deploy _deploy;

        private IContainer components;
        private NotifyIcon notifyIcon1;
        private LinkLabel lblOpenInBrowser;
        private Label lblStatus;
        private LinkLabel llViewHelp;
        private Panel panel1;
        private PictureBox pictureBox8;
        private LinkLabel lblOpenExplorer;
        private Label lblRunningFrom;
        private LinkLabel llViewStartupLog;
        private Label lblEngineVersion;
        private Label llProductWebsite;
        private Label label1;
        private Label lblError;
        private LinkLabel llErrorAccessingWebServer;
        private LinkLabel llAttemptToFix;
        private ToolTip toolTipForPaths;

        public frmQwcWebStatus(Deploy deploy)
        {
            // Must run first: every later step writes to controls created here.
            InitializeComponent();
            _deploy = deploy;
            // Folder of the running executable, used by the open-folder link and to find the
            // startup log.
            _runningFrom = new FileInfo(Application.ExecutablePath).DirectoryName;
            lblRunningFrom.Text = $"Running from {_runningFrom}";
            toolTipForPaths.SetToolTip(lblRunningFrom, _runningFrom);
            _url = DeployHelper.GetBaseUrl(_deploy, true);

            // The probe comes after InitializeComponent because its failure path changes control
            // text and visibility.
            TestUrl(_url, _deploy.Auth != null && _deploy.Auth.Type == eAuthType.WindowsAuthentication);
            Text = $"{CONSTS.ProductName}: {_url}";
            try
            {
                // NotifyIcon.Text rejects text over 63 characters with
                // ArgumentOutOfRangeException, so the text is capped first, and only the product
                // name is used if that still throws.
                notifyIcon1.Text = MyExtensions.EXT_CapLength($"{CONSTS.ProductName}:{_url}", 63, "...");
            }
            catch (ArgumentOutOfRangeException)
            {
                notifyIcon1.Text = CONSTS.ProductName;
            }
            lblStatus.Text = $"Running at {_url}";
            lblStatus.Text = $"{CONSTS.ProductName} is running at: {_url}";
            toolTipForPaths.SetToolTip(lblStatus, _url);
            lblOpenInBrowser.Click += (a, b)
                                           =>
                                               {
                                                   Process.Start(_url);
                                               };
            notifyIcon1.BalloonTipClicked += (a, b) =>
                {
                    WindowState = FormWindowState.Normal;
                };

            notifyIcon1.DoubleClick += (a, b) =>
                {
                    WindowState = FormWindowState.Normal;
                };
            // The link labels sit just right of the auto-sized labels, so this must follow setting
            // those labels' text.
            lblOpenExplorer.Left = lblRunningFrom.Right;
            lblOpenInBrowser.Left = lblStatus.Right;
            lblEngineVersion.Text = $"Version: {CONSTS.MonthYearVersion} ({GeneralHelpers.GetEngineVersion()})";
            // Callback that shows a one-second warning balloon with the given message and makes
            // the tray icon visible; DoEvents pumps pending messages, and any exception is
            // swallowed.
            Injected.SetShowBalloon(a =>
                {
                    try
                    {
                        notifyIcon1.ShowBalloonTip(1000, CONSTS.ProductName,
                            a, ToolTipIcon.Warning);
                        notifyIcon1.Visible = true;
                        Application.DoEvents();
                    }
                    catch
                    {
                    }
                });

        }

        private void attemptToFix()
        {
            // Two reservation forms for the same port are tried: the wildcard host "+" and
            // localhost.
            var ports = new[]
                            {
                                $"http://+:{_deploy.Port}/",
                                $"http://localhost:{_deploy.Port}/",
                            };
            var dr = MessageBox.Show($"This will attempt to remove the following URL reservations from your system:\n\n{String.Join(Environment.NewLine, ports)}\n\nYou may then need to restart {CONSTS.ProductName}. If this does not work, please consult the documentation.", "Attempt Repair?", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            // Counts reservations NetSh.Delete reports as removed; it stays 0 on Cancel, which
            // then also shows the "none removed" message.
            var n = 0;
            if (dr == DialogResult.OK)
            {
                foreach (var port in ports)
                {
                    if (NetSh.Delete(port))
                    {
                        n++;
                    }
                }
            }
            if (n>0)
            {
                // Restores the browser-link text that TestUrl replaced with an error hint.
                lblOpenInBrowser.Text = "(open in default browser)";
                MessageBox.Show($"{n} URL reservations were removed. You may need to restart {CONSTS.ProductName}.", CONSTS.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show($"No URL reservations could be removed. If you are still having trouble launching {CONSTS.ProductName} please contact us at {CONSTS.SupportLink}.", CONSTS.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            
            
        }
        private void TestUrl(string url, bool isWinAuth)
        {
            try
            {
                Web.HttpWebRequestGet(url, null, r =>
                {
                    if (isWinAuth)
                    {
                        r.Credentials = CredentialCache.DefaultNetworkCredentials;
                    }
                   
                }
                );
            }

            catch (Exception ex)
            {
                // this might or might not be a WebException - that's not as straightforward as it might seem..
                var wed = WebExceptionDetails.FindAndParseWebException(ex);
                // Only failures parsed as web exceptions reveal the error controls; other
                // exceptions are swallowed and the form looks as if the server were reachable.
                if (wed != null)
                {
                    lblOpenInBrowser.Text = "(Error - see below)";
                    llAttemptToFix.Visible = true;
                    // Placed after the error link, whose auto-sized width is known once its text
                    // is laid out.
                    llAttemptToFix.Left = llErrorAccessingWebServer.Right;
                    llErrorAccessingWebServer.Visible = true;
                    lblError.Visible = true;
                }
                
            }
            
        }

        protected override void OnLoad(EventArgs e)
        {
            var screenRectangle = Screen.PrimaryScreen.WorkingArea;
            // Puts the window in the bottom-right corner of the primary screen's working area,
            // which excludes the taskbar.
            Location = new Point(screenRectangle.Width - Width, screenRectangle.Height - Height);
            base.OnLoad(e);
        }

        private void showBalloon()
        {
            notifyIcon1.ShowBalloonTip(3000, CONSTS.ProductName, $"Running at {_url}", ToolTipIcon.Info);
        }
        protected override void OnClientSizeChanged(EventArgs e)
        {
            if (WindowState != _lastState)
            {
                _lastState = WindowState;
                // While minimised the taskbar button is removed, so the tray icon is the way back:
                // a double-click or a balloon click restores the window.
                if (WindowState == FormWindowState.Minimized)
                {
                    showBalloon();
                    ShowInTaskbar = false;
                }
                else
                {
                    ShowInTaskbar = true;
                }
            }
            base.OnClientSizeChanged(e);
        }

        private void llViewHelp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start(CONSTS.ProductHelpUrl);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The confirmation is asked only in an interactive session; otherwise the form closes
            // without prompting.
            if (Environment.UserInteractive)
            {
                var dr = MessageBox.Show($"Are you sure you want to close {CONSTS.ProductName}?\n\n{CONSTS.ProductName} needs to be running in order to provide data.", CONSTS.ProductName, MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (dr == DialogResult.No)
                {
                    e.Cancel = true;
                    return;
                }

            }
            // Disposing the tray icon on close removes it from the notification area at once.
            notifyIcon1.Dispose();
        }

        private void lblRunningFrom_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start("explorer.exe", _runningFrom);
        }

        private void llViewStartupLog_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            var logFilePath = Path.Combine(_runningFrom, CONSTS.StartupLogFile);
            // Shows a message instead of launching Notepad when the log file is missing.
            if (File.Exists(logFilePath))
            {
                Process.Start("notepad.exe", logFilePath);
            }
            else
            {
                MessageBox.Show($"Cannot locate startup log file, expected at {logFilePath}");
            }

        }

        private void pictureBox8_Click(object sender, EventArgs e)
        {
            Process.Start(CONSTS.ProductUrl);
        }

        private void llErrorAccessingWebServer_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens the web-connector installation help topic, converted from a help id into a
            // URL.
            Process.Start(APIConnectorBase.ConvertHelpIdToURL("helpid:Install_web_connectors"));
        }



        private void llAttemptToFix_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            attemptToFix();
        }

        protected override void Dispose(bool disposing)
        {
            // The designer container owns the tray icon and the tooltip, so disposing it releases
            // both.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The error label, error link and fix link start hidden and only TestUrl
        /// shows them. The title and tray text set here are overwritten by the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            var resources = new ComponentResourceManager(typeof(frmQwcWebStatus));
            this.notifyIcon1 = new NotifyIcon(this.components);
            this.lblOpenInBrowser = new LinkLabel();
            this.lblStatus = new Label();
            this.llViewHelp = new LinkLabel();
            this.panel1 = new Panel();
            this.pictureBox8 = new PictureBox();
            this.lblOpenExplorer = new LinkLabel();
            this.lblRunningFrom = new Label();
            this.llViewStartupLog = new LinkLabel();
            this.lblEngineVersion = new Label();
            this.llProductWebsite = new Label();
            this.label1 = new Label();
            this.lblError = new Label();
            this.llErrorAccessingWebServer = new LinkLabel();
            this.llAttemptToFix = new LinkLabel();
            this.toolTipForPaths = new ToolTip(this.components);
            this.panel1.SuspendLayout();
            ((ISupportInitialize)this.pictureBox8).BeginInit();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Icon = (Icon)resources.GetObject("notifyIcon1.Icon");
            this.notifyIcon1.Text = "Fabrikam Web Connectors";
            this.notifyIcon1.Visible = true;
            // 
            // lblOpenInBrowser
            // 
            this.lblOpenInBrowser.AutoSize = true;
            this.lblOpenInBrowser.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.lblOpenInBrowser.Location = new Point(150, 152);
            this.lblOpenInBrowser.Margin = new Padding(6, 0, 6, 0);
            this.lblOpenInBrowser.Name = "lblOpenInBrowser";
            this.lblOpenInBrowser.Size = new Size(251, 26);
            this.lblOpenInBrowser.TabIndex = 2;
            this.lblOpenInBrowser.TabStop = true;
            this.lblOpenInBrowser.Text = "(open in default browser)";
            // 
            // lblStatus
            // 
            this.lblStatus.AutoEllipsis = true;
            this.lblStatus.AutoSize = true;
            this.lblStatus.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.lblStatus.Location = new Point(24, 152);
            this.lblStatus.Margin = new Padding(6, 0, 6, 0);
            this.lblStatus.MaximumSize = new Size(1120, 25);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(76, 25);
            this.lblStatus.TabIndex = 3;
            this.lblStatus.Text = "label1";
            // 
            // llViewHelp
            // 
            this.llViewHelp.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.llViewHelp.AutoSize = true;
            this.llViewHelp.Location = new Point(24, 356);
            this.llViewHelp.Margin = new Padding(6, 0, 6, 0);
            this.llViewHelp.Name = "llViewHelp";
            this.llViewHelp.Size = new Size(211, 25);
            this.llViewHelp.TabIndex = 2;
            this.llViewHelp.TabStop = true;
            this.llViewHelp.Text = "View documentation.";
            this.llViewHelp.LinkClicked += new LinkLabelLinkClickedEventHandler(this.llViewHelp_LinkClicked);
            // 
            // panel1
            // 
            this.panel1.BackColor = Color.White;
            this.panel1.Controls.Add(this.pictureBox8);
            this.panel1.Dock = DockStyle.Top;
            this.panel1.Location = new Point(0, 0);
            this.panel1.Margin = new Padding(6, 6, 6, 6);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(1378, 123);
            this.panel1.TabIndex = 4;
            // 
            // pictureBox8
            // 
            this.pictureBox8.Cursor = Cursors.Hand;
            this.pictureBox8.Image = (Image)resources.GetObject("pictureBox8.Image");
            this.pictureBox8.Location = new Point(0, 0);
            this.pictureBox8.Margin = new Padding(6, 6, 6, 6);
            this.pictureBox8.Name = "pictureBox8";
            this.pictureBox8.Size = new Size(587, 123);
            this.pictureBox8.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox8.TabIndex = 2;
            this.pictureBox8.TabStop = false;
            this.pictureBox8.Click += new EventHandler(this.pictureBox8_Click);
            // 
            // lblOpenExplorer
            // 
            this.lblOpenExplorer.AutoSize = true;
            this.lblOpenExplorer.Location = new Point(174, 194);
            this.lblOpenExplorer.Margin = new Padding(6, 0, 6, 0);
            this.lblOpenExplorer.Name = "lblOpenExplorer";
            this.lblOpenExplorer.Size = new Size(134, 25);
            this.lblOpenExplorer.TabIndex = 2;
            this.lblOpenExplorer.TabStop = true;
            this.lblOpenExplorer.Text = "(open folder)";
            this.lblOpenExplorer.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lblRunningFrom_LinkClicked);
            // 
            // lblRunningFrom
            // 
            this.lblRunningFrom.AutoEllipsis = true;
            this.lblRunningFrom.AutoSize = true;
            this.lblRunningFrom.Location = new Point(24, 194);
            this.lblRunningFrom.Margin = new Padding(6, 0, 6, 0);
            this.lblRunningFrom.MaximumSize = new Size(1200, 25);
            this.lblRunningFrom.Name = "lblRunningFrom";
            this.lblRunningFrom.Size = new Size(70, 25);
            this.lblRunningFrom.TabIndex = 3;
            this.lblRunningFrom.Text = "label1";
            // 
            // llViewStartupLog
            // 
            this.llViewStartupLog.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.llViewStartupLog.AutoSize = true;
            this.llViewStartupLog.Location = new Point(24, 313);
            this.llViewStartupLog.Margin = new Padding(6, 0, 6, 0);
            this.llViewStartupLog.Name = "llViewStartupLog";
            this.llViewStartupLog.Size = new Size(171, 25);
            this.llViewStartupLog.TabIndex = 2;
            this.llViewStartupLog.TabStop = true;
            this.llViewStartupLog.Text = "View startup log.";
            this.llViewStartupLog.LinkClicked += new LinkLabelLinkClickedEventHandler(this.llViewStartupLog_LinkClicked);
            // 
            // lblEngineVersion
            // 
            this.lblEngineVersion.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.lblEngineVersion.AutoSize = true;
            this.lblEngineVersion.Location = new Point(24, 492);
            this.lblEngineVersion.Margin = new Padding(6, 0, 6, 0);
            this.lblEngineVersion.Name = "lblEngineVersion";
            this.lblEngineVersion.Size = new Size(85, 25);
            this.lblEngineVersion.TabIndex = 7;
            this.lblEngineVersion.Text = "Version";
            // 
            // llProductWebsite
            // 
            this.llProductWebsite.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.llProductWebsite.AutoSize = true;
            this.llProductWebsite.Location = new Point(24, 448);
            this.llProductWebsite.Margin = new Padding(6, 0, 6, 0);
            this.llProductWebsite.Name = "llProductWebsite";
            this.llProductWebsite.Size = new Size(581, 25);
            this.llProductWebsite.TabIndex = 8;
            this.llProductWebsite.Text = "Product website: http://www.fabrikam.example/products/data-sources";
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.label1.AutoSize = true;
            this.label1.Location = new Point(24, 404);
            this.label1.Margin = new Padding(6, 0, 6, 0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(423, 25);
            this.label1.TabIndex = 9;
            this.label1.Text = "Copyright ©2020 Fabrikam, All Rights Reserved.";
            // 
            // lblError
            // 
            this.lblError.AutoSize = true;
            this.lblError.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.lblError.Location = new Point(24, 238);
            this.lblError.Margin = new Padding(6, 0, 6, 0);
            this.lblError.Name = "lblError";
            this.lblError.Size = new Size(72, 26);
            this.lblError.TabIndex = 3;
            this.lblError.Text = "Error:";
            this.lblError.Visible = false;
            // 
            // llErrorAccessingWebServer
            // 
            this.llErrorAccessingWebServer.AutoSize = true;
            this.llErrorAccessingWebServer.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.llErrorAccessingWebServer.Location = new Point(150, 238);
            this.llErrorAccessingWebServer.Margin = new Padding(6, 0, 6, 0);
            this.llErrorAccessingWebServer.Name = "llErrorAccessingWebServer";
            this.llErrorAccessingWebServer.Size = new Size(671, 26);
            this.llErrorAccessingWebServer.TabIndex = 2;
            this.llErrorAccessingWebServer.TabStop = true;
            this.llErrorAccessingWebServer.Text = "There was an error accessing the Fabrikam Web Connectors Web Server.";
            this.llErrorAccessingWebServer.Visible = false;
            this.llErrorAccessingWebServer.LinkClicked += new LinkLabelLinkClickedEventHandler(this.llErrorAccessingWebServer_LinkClicked);
            // 
            // llAttemptToFix
            // 
            this.llAttemptToFix.AutoSize = true;
            this.llAttemptToFix.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.llAttemptToFix.Location = new Point(722, 238);
            this.llAttemptToFix.Margin = new Padding(6, 0, 6, 0);
            this.llAttemptToFix.Name = "llAttemptToFix";
            this.llAttemptToFix.Size = new Size(270, 26);
            this.llAttemptToFix.TabIndex = 2;
            this.llAttemptToFix.TabStop = true;
            this.llAttemptToFix.Text = "Click here to attempt to fix.";
            this.llAttemptToFix.Visible = false;
            this.llAttemptToFix.LinkClicked += new LinkLabelLinkClickedEventHandler(this.llAttemptToFix_LinkClicked);
            // 
            // frmQwcWebStatus
            // 
            this.AutoScaleDimensions = new SizeF(12F, 25F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1378, 540);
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
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Margin = new Padding(6, 6, 6, 6);
            this.MaximizeBox = false;
            this.Name = "frmQwcWebStatus";
            this.Text = "API Connector - http://localhost:5555/web/default.html";
            this.panel1.ResumeLayout(false);
            ((ISupportInitialize)this.pictureBox8).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
