/*
 * Shows the status window for the running web host. The constructor reads the deploy settings to
 * build the base URL and probes that URL once. It then fills in labels for the URL, install folder
 * and engine version, and shows the error and repair links only when the probe fails with a web
 * exception that FindAndParseWebException recognises. It also registers a callback with Injected
 * so that other code can raise tray warnings through this form's notify icon. Minimising hides the
 * taskbar entry and shows a tray balloon, and closing asks for confirmation in interactive
 * sessions.
 */
using Nancy.Hosting.Self;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorWeb.Services.Deploy;
using APIConnectorWeb.WinForms;


namespace APIConnectorWeb.WinForms
{
    public partial class FrmQwcWebStatus : Form
    {
        private readonly string _url;
        private readonly string _runningFrom;
        private readonly Services.Deploy.Deploy _deploy;

        /// <summary>
        /// InitializeComponent must run first, because every later line sets properties on controls
        /// it creates. TestUrl runs synchronously here, so the form cannot appear until the request
        /// returns or throws.
        /// </summary>
        public FrmQwcWebStatus(Services.Deploy.Deploy deploy)
        {
            InitializeComponent();
            _deploy = deploy;

            _runningFrom = new FileInfo(Application.ExecutablePath).DirectoryName;
            lblRunningFrom.Text = "Running from " + _runningFrom;
            toolTipForPaths.SetToolTip(lblRunningFrom, _runningFrom);

            _url = DeployHelper.GetBaseUrl(_deploy, true);
            // A null Auth counts as not Windows authentication, so the probe is sent without
            // default network credentials.
            TestUrl(_url, (_deploy.Auth!=null && _deploy.Auth.Type == eAuthType.WindowsAuthentication));

            Text = CONSTS.ProductName + ": " + _url;
            // The tray text is capped at 63 characters with an ellipsis, because NotifyIcon
            // rejects longer text with ArgumentOutOfRangeException. If it is still rejected, only
            // the product name is shown.
            try
            {
                notifyIcon1.Text = (CONSTS.ProductName + ":" + _url).EXT_CapLength(63, "...");
            }
            catch (ArgumentOutOfRangeException)
            {
                notifyIcon1.Text = CONSTS.ProductName;
            }

            lblStatus.Text = "Running at " + _url;

            lblStatus.Text = CONSTS.ProductName + " is running at: " + _url;
            toolTipForPaths.SetToolTip(lblStatus, _url);

            lblOpenInBrowser.Click += (a, b) => System.Diagnostics.Process.Start(_url);

            notifyIcon1.BalloonTipClicked += (a, b) => WindowState = FormWindowState.Normal;
            notifyIcon1.DoubleClick += (a, b) => WindowState = FormWindowState.Normal;

            // Both link labels sit just past the right edge of their autosized neighbours, so this
            // must come after those neighbours' texts are set. For example, if lblStatus ends at
            // x=700, the browser link starts at x=700.
            lblOpenExplorer.Left = lblRunningFrom.Right;
            lblOpenInBrowser.Left = lblStatus.Right;

            lblEngineVersion.Text = string.Format("Version: {0} ({1})", CONSTS.MonthYearVersion, GeneralHelpers.GetEngineVersion());

            // Errors from showing the balloon are swallowed, so a caller raising a warning is not
            // affected when the tray call fails. DoEvents pumps pending window messages before
            // control returns to that caller.
            Injected.SetShowBalloon((a) =>
            {
                try
                {
                    notifyIcon1.ShowBalloonTip(1000, CONSTS.ProductName, a, ToolTipIcon.Warning);
                    notifyIcon1.Visible = true;
                    Application.DoEvents();
                }
                catch { }
            });
        }

        private void AttemptToFix()
        {
            var protocol = _deploy.RequireSSL ? "https" : "http";

            var urlsRegistered = new[]
            {
                    string.Format("{0}://+:{1}/", protocol, _deploy.Port),
                    string.Format("{0}://localhost:{1}/", protocol, _deploy.Port)
            };

            var dialogResult = MessageBox.Show("This will attempt to remove the following URL reservations from your system:\n\n" + string.Join(Environment.NewLine, urlsRegistered) + "\n\nYou may then need to restart " + CONSTS.ProductName + ". If this does not work, please consult the documentation.", "Attempt Repair?", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
            // If the user cancels, successes stays 0, so the "No URL reservations could be
            // removed" message is shown.
            int successes = 0;
            if (dialogResult == DialogResult.OK)
            {
                foreach (var urlReserved in urlsRegistered)
                {
                    if (NetSh.Delete(urlReserved))
                    {
                        successes++;
                    }
                }
            }

            if (successes > 0)
            {
                // Restores the text that TestUrl replaced with the error hint.
                lblOpenInBrowser.Text = "(open in default browser)";
                MessageBox.Show(successes.ToString() + " URL reservations were removed. You may need to restart " + CONSTS.ProductName + ".", CONSTS.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            {
                MessageBox.Show("No URL reservations could be removed. If you are still having trouble launching " + CONSTS.ProductName + " please contact us at " + CONSTS.SupportLink + ".", CONSTS.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }

        }

        /// <summary>
        /// Every exception is caught. When FindAndParseWebException returns null, the form keeps
        /// its normal running state and shows no error controls.
        /// </summary>
        private void TestUrl(string url, bool isWinAuth)
        {
            try
            {
                Web.HttpWebRequestGet(url, null, (r) =>
                {
                    if (isWinAuth)
                    {
                        r.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                    }
                });
            }
            catch (Exception ex)
            {
                var issue = WebExceptionDetails.FindAndParseWebException(ex);
                if (issue != null)
                {
                    lblOpenInBrowser.Text = "(Error - see below)";
                    llAttemptToFix.Visible = true;
                    // The fix link is placed directly after the error text, which only gets its
                    // final width once it is visible and laid out.
                    llAttemptToFix.Left = llErrorAccessingWebServer.Right;
                    llErrorAccessingWebServer.Visible = true;
                    lblError.Visible = true;
                }
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            var screen = Screen.PrimaryScreen.WorkingArea;
            // Puts the form in the bottom-right corner, using only the working area's width and
            // height.
            Location = new Point(screen.Width - Width, screen.Height - Height);
            base.OnLoad(e);
        }

        private void ShowBalloon()
        {
            notifyIcon1.ShowBalloonTip(3000, CONSTS.ProductName, "Running at " + _url, ToolTipIcon.Info);
        }

        /// <summary>
        /// Starts at the default value, Normal. So size changes while the window is Normal cause no
        /// action until it is first minimised.
        /// </summary>
        private FormWindowState _lastState;

        protected override void OnClientSizeChanged(EventArgs e)
        {
            // Acts only when the window state changes, not on every resize.
            if (WindowState != _lastState)
            {
                _lastState = WindowState;
                if (WindowState == FormWindowState.Minimized)
                {
                    ShowBalloon();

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
            // Outside an interactive session there is no prompt, and the close always goes ahead.
            if (Environment.UserInteractive)
            {
                if (MessageBox.Show("Are you sure you want to close " + CONSTS.ProductName + "?\n\n" + CONSTS.ProductName + " needs to be running in order to provide data.", CONSTS.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                {
                    e.Cancel = true;
                    // Returning here keeps the notify icon alive, because the window stays open.
                    return;
                }

            }
            // Disposing the notify icon removes it from the tray, rather than leaving a stale icon
            // behind.
            notifyIcon1.Dispose();
        }

        private void lblRunningFrom_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start("explorer.exe", _runningFrom);
        }

        private void llViewStartupLog_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The startup log is looked for in the executable's folder. If it is missing, the user
            // is told the full path that was expected.
            var filePath = Path.Combine(_runningFrom, CONSTS.StartupLogFile);
            if (File.Exists(filePath))
            {
                Process.Start("notepad.exe", filePath);
                return;
            }

            MessageBox.Show("Cannot locate startup log file, expected at " + filePath);
        }

        private void pictureBox8_Click(object sender, EventArgs e)
        {
            Process.Start(CONSTS.ProductUrl);
        }

        private void llErrorAccessingWebServer_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The help id is turned into a documentation URL, which is then opened with the
            // default handler.
            Process.Start(APIConnectorBase.ConvertHelpIdToURL("helpid:Install_web_connectors"));
        }

        private void llAttemptToFix_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            AttemptToFix();
        }
    }
}
