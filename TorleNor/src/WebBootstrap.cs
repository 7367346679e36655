/*
 * Builds and runs the self-hosted Nancy web server from the deploy configuration. The constructor
 * creates the log factory and global logger. Start registers settings, user management, task,
 * protection and connector services in one TinyIoC container shared with the Nancy bootstrapper,
 * configures the proxy, then calls StartSelfHost to bind the host and probe its base URL.
 * StartNonServiceVersion wraps Start with environment checks, a blocking UI and Stop, while
 * StartServiceVersion only logs system info and calls Start. Stop depends on the host and
 * bootstrapper that StartSelfHost creates.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using APIConnectorEngine;
using APIConnectorEngine.General;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Dalnebex;
using APIConnectorWeb;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.Interfaces.ITask;
using APIConnectorWeb.MiscHelpers.ProcessHelper;
using APIConnectorWeb.Nancy;
using APIConnectorWeb.Nancy.Modules.WebAPITableRequest;
using APIConnectorWeb.Nancy.PageModel;
using APIConnectorWeb.Nancy.Users;
using APIConnectorWeb.Services.BruteForceProtection;
using APIConnectorWeb.Services.Deploy;
using APIConnectorWeb.Services.Task;
using APIConnectorWeb.Startup;
using APIConnectorWeb.WinForms;
using Nancy.Bootstrapper;
using Nancy.Hosting.Self;
using Nancy.TinyIoc;
using Common;
using TorleNor.Properties;

namespace TorleNor
{
    public class WebBootstrap
    {
	    private readonly Action<string> _startupLogger;
	    private readonly CommandLineArgsParser _commandLineArgs;
	    private readonly string _appRoot;
	    private readonly Deploy _deploy;
	    private readonly LoggerFactory _loggerFactory;
		private readonly ILogger _globalLogger;
	    /// <summary>
	    /// Set in Start and passed straight to the Nancy bootstrapper, so GetNancyBootStrapper must
	    /// run after UserManagerFactory.Create.
	    /// </summary>
	    private IUserManager _userManager;
	    private NancyBootstrapper _nancyBootstrapper;
	    /// <summary>
	    /// Shared with the Nancy bootstrapper; every service registered in Start is what the web
	    /// modules can resolve.
	    /// </summary>
	    private readonly TinyIoCContainer _container = new TinyIoCContainer();
        private readonly StartupChecker _startupChecker = new StartupChecker();
		
		/// <summary>
		/// Stays null until StartSelfHost runs; if Stop runs first, the call on it throws inside
		/// Stop's try and is logged.
		/// </summary>
		private NancyHost _host;

        public WebBootstrap(Action<string> startupLogger, CommandLineArgsParser commandLineArgs, string appRoot, Deploy deploy)
        {
	        _startupLogger = startupLogger;
	        _commandLineArgs = commandLineArgs;
	        _appRoot = appRoot;
	        _deploy = deploy;
	        // The deploy LoggingLevel string must exactly match an eLogLevel name, because
	        // Enum.Parse is called without ignoreCase; otherwise the constructor throws, and
	        // Program.Main catches it.
	        _loggerFactory = new LoggerFactory((eLogLevel)Enum.Parse(typeof(eLogLevel), _deploy.LoggingLevel));
	        _globalLogger = _loggerFactory.GetGlobalLogger(_deploy.Providers, _appRoot);
       }

        /// <summary>
        /// Calls to this method compile only in DEBUG builds, and it attaches a listener only to
        /// loggers that implement ISupportSimpleLogListener.
        /// </summary>
        [Conditional("DEBUG")]
        private void AddDebugListenerToLogger(object logger)
        {
	        if (logger is ISupportSimpleLogListener l)
	        {
		        l.SetListener((level, msg) =>
		        {
		        });
	        }
        }

		public void StartNonServiceVersion()
		{
			_startupLogger("StartNonServiceVersion entered.");

			// System info is logged before any check, so the log shows the environment even when
			// startup stops early.
			LogSystemInfo();

			// Visual styles must be set before any WinForms window or message box is created,
			// including the dialogs below.
			InitUi(_commandLineArgs.IsWinForms);

			// A non-interactive session returns here without starting the server, unless
			// SkipUserInteractiveCheck was given.
			if (!Environment.UserInteractive)
			{
				if (_commandLineArgs.SkipUserInteractiveCheck)
				{
					_startupLogger("Explicitly ignoring UserInteractive check...");
				}
				else
				{
					var msg = "This application must be run in user interactive mode. Please use a server licence for " + CONSTS.ProductName + " and configure as a windows service for server usage.";
					_startupLogger(msg);
					return;
				}
			}

            // Item1 false means the check failed; in WinForms, OK continues and Cancel quits,
            // while console mode only logs the message and continues.
            var dotNetCheck = Common.EnvironmentHelper.CheckDotNet4_7_2();
            if(!dotNetCheck.Item1)
            {
                var helpLink = APIConnectorBase.ConvertHelpIdToURL("helpid:Install_web_connectors");
                var msg = "It appears the .NET 4.7.2 or later is not installed on this system which is needed for the application to run " + Env.GetOsIndependentNewLines(2) +
                    "You will find the link to the download this on the prerequisites section of the help (" + helpLink + ").";
                if(_commandLineArgs.IsWinForms)
                {
                    if (MessageBox.Show(msg, "Incorrect .NET Version", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk)
                        == DialogResult.Cancel)
                    {
                        _startupLogger("Incorrect .NET Version, user cancelled.");
                        return;
                    }
                    else
                    {
                        _startupLogger("Incorrect .NET Version, user OK'd.");
                    }
                }
                else
                {
                    _startupLogger(msg);
                }
                
            }

		    // Start, then ShowUi blocks until the user quits, then Stop; an exception from Start
		    // or ShowUi skips Stop and lands in the catch.
		    try
		    {
                Start();
			    var runningMsg = CONSTS.ProductName + string.Format($" is now running (machine={Environment.MachineName}, port={_deploy.Port}, pid={ProcessHelper.CurrentProcessId}).");
				ShowUi(_commandLineArgs.IsWinForms, _deploy, runningMsg, _startupLogger);
				Stop();
		    }
		    catch (Exception e)
		    {
			    // Known conditions are recognised by exact Message text; these two end quietly
			    // with a log entry (plus a dialog in WinForms for multiple instances), and
			    // anything else falls through to the full error report.
			    if (e.Message == CONSTS.EULA_NOT_ACCEPTED)
			    {
				    // normal behaviour when user not accepted the eula or when we cannot find the eula...
					_startupLogger(e.Message);
					return;
			    }
			    
			    if (e.Message == CONSTS.MULTIPLE_INSTANCES_NOT_PERMITTED)
				{
					// user is trying to run multiple instances which is not supported with current licence and not recommended anyway.
					var errorInUi = "It looks like you have tried to launch multiple instances of " + CONSTS.ProductName + " (which is not supported with your current licence)." 
						+ Env.GetOsIndependentNewLines(2) + "This is often caused by trying to launch " + CONSTS.ProductName + " when it is already running (either as a Windows Service or in Desktop mode). For example:"
						+ Env.GetOsIndependentNewLines(1) + "- Trying to launch " + CONSTS.ProductName + " when it was already running."
						+ Env.GetOsIndependentNewLines(1) + "- Having the Windows Service version of " + CONSTS.ProductName + " running and then trying to launch it again manually."
						+ Env.GetOsIndependentNewLines(2) + "In general, if " + CONSTS.ProductName + " is already running either you should be able to browse to it at the location configured and shown in the startup log (by default this will be http://localhost:5555/web.)";

					if (_commandLineArgs.IsWinForms)
					{
						MessageBox.Show(errorInUi + Env.GetOsIndependentNewLines(2) + "You can contact us at " + CONSTS.SupportLink + " if this does not help.", CONSTS.ProductName + " Startup Error");
					}
					else
					{
						_startupLogger(errorInUi);
					}

					_startupLogger(e.Message);

					return;
				}
			    
		        _startupLogger("Exception = " + e);

				// Includes the full exception and its inner exception so the user can copy the
				// complete details.
				var msg = "An unexpected error has occurred [1] - please copy this message (Ctrl+c) and send to " + CONSTS.SupportLink + ":" + Env.GetOsIndependentNewLines(2) + "" + e + Env.GetOsIndependentNewLines(2) + e.InnerException + Env.GetOsIndependentNewLines(2)
									+ "Please try restarting " + CONSTS.ProductName + ".";
                if (_commandLineArgs.IsWinForms)
                {
					MessageBox.Show(msg, CONSTS.ProductName + " Startup Error");
                }
                else
                {
					_startupLogger(msg);
				}
			}

			_startupLogger("StartNonServiceVersion exiting.");
		}

		/// <summary>
		/// Skips the interactive and .NET checks and shows no UI; it returns once the host is
		/// running, so stopping is left to the caller.
		/// </summary>
		public void StartServiceVersion()
		{
			_startupLogger("StartServiceVersion entered.");

			LogSystemInfo();

			Start();

			_startupLogger("StartServiceVersion exiting.");
		}

		private void LogSystemInfo()
		{
			_startupLogger("");
			_startupLogger("System Info...");
			_startupLogger($"OS Version={Environment.OSVersion}");
			_startupLogger($"CLR Version={Environment.Version}");

			// Each value goes through SafeGet so that one failing property logs "Unknown" instead
			// of aborting startup.
			_startupLogger("Is64BitOperatingSystem=" + SafeGet(() => Environment.Is64BitOperatingSystem));
			_startupLogger("Is64BitProcess=" + SafeGet(() => Environment.Is64BitProcess));
			_startupLogger("Exe Version=" + SafeGet(() => Assembly.GetExecutingAssembly().GetName().Version));
			_startupLogger("Engine Version=" + SafeGet(() => GeneralHelpers.GetEngineVersion()));
			_startupLogger("BuildDate=" + SafeGet(() => ReleaseBuildInfo.BuildDate.EXT_ToStringInvariant(CONSTS.FormatStrings.UNAMBIGUOUS_DATE_FORMAT_STRING)));
			_startupLogger("CurrentDirectory=" + SafeGet(() => Environment.CurrentDirectory));
			_startupLogger("MachineName=" + SafeGet(() => Environment.MachineName));
			_startupLogger("UserName=" + SafeGet(() => Environment.UserName));
			var userInteractive = Environment.UserInteractive.ToString();
			_startupLogger("UserInteractive=" + userInteractive);
			_startupLogger("CurrentCulture=" + SafeGet(() => CultureInfo.CurrentCulture));
			_startupLogger("CurrentUICulture=" + SafeGet(() => CultureInfo.CurrentUICulture));
		    // This only logs a warning; startup continues when running from a network drive.
		    if (Env.IsRunningFromNetworkDrive())
		    {
				_startupLogger("Error: It looks like " + CONSTS.ProductName + " is running from a network drive. This is not supported or recommended.");
			}
			_startupLogger("");

		}

		/// <summary>
		/// Catches failures from both func and ToString, so a func returning null also yields
		/// "Unknown".
		/// </summary>
		private string SafeGet(Func<object> func)
		{
			try
			{
				return func().ToString();
			}
			catch (System.Exception)
			{
				return "Unknown";
			}
		}
		private void Start()
		{
			_startupLogger("Start called.");
            
			// These static hooks are set before any service is created; BaseUrlResolver is a
			// lambda, so the URL is worked out from _deploy each time it is called.
			Injected.SetEngineVersion(GeneralHelpers.GetEngineVersion());
            Web.InitialiseSupportedSsl();
			Injected.BaseUrlResolver = () => APIConnectorWeb.Services.Deploy.DeployHelper.GetBaseUrl(_deploy, true);

			var logApiCalls = _deploy.Providers.UserAPICallLogs.Enabled;
			var useProxy = _deploy.Proxy.UseProxy;
			// The password is decrypted only when flagged as encrypted, so ProxyConfig always
			// receives the plain value.
			var password = _deploy.Proxy.ProxyPassword.IsEncrypted ? QwcHelpers.MasterDecrypt(_deploy.Proxy.ProxyPassword.Value) : _deploy.Proxy.ProxyPassword.Value;
			var proxyConfig = new ProxyConfig(_deploy.Proxy.ProxyAddress, _deploy.Proxy.ProxyUsername, _deploy.Proxy.ProxyDomain, password);
			_startupLogger("");
			_startupLogger("Global Settings...");
			_startupLogger("LoggingLevel=" + _deploy.LoggingLevel);
			_startupLogger("LogAPICalls=" + logApiCalls);
			_startupLogger("UseProxy=" + useProxy);
			_startupLogger("Port=" + _deploy.Port);
			_startupLogger("");
			
			_startupLogger("Read Global Settings.");
			_startupLogger("FileSystemAccessAllowedPaths='" + _deploy.FileSystemAccessAllowedPathsAsString + "'");

			_container.Register<Deploy>(_deploy);
			_container.Register(_globalLogger);

            // With file system access switched off, the ALLOW_NONE checker is used and the
            // allowed-paths list is ignored.
            var pathPermissionChecker = !_deploy.AllowConnectorsFileSystemAccess ? SimpleChecker.ALLOW_NONE : new PathPermissionChecker(_deploy.FileSystemAccessAllowedPaths);
            _container.Register(new FileSystemAccess(_deploy.AllowConnectorsFileSystemAccess, pathPermissionChecker));
			

            var providerFactory = new ProviderFactory(_deploy.Providers, _appRoot, _loggerFactory, _globalLogger, logApiCalls);
		    // Kept in a field as well as the container, because GetNancyBootStrapper passes it to
		    // the bootstrapper directly.
		    _userManager = UserManagerFactory.Create(_deploy.Auth, providerFactory, _deploy.AuthAndUserManagementEnabled, _globalLogger);
		    _container.Register(_userManager);
            _container.Register<IUserSettingsManager>(new UserSettingsManager(providerFactory, _deploy.DefaultAllowedIpAddresses));
            _container.Register<ISystemSettingsManager>(new SystemSettingsManager(_deploy.LoadPath));
            _container.Register<ITaskFactory>(new RunTableTaskFactory());
            _container.Register<ITaskService>(new RunTableTaskService());
            _container.Register<IBruteForceProtector>(new BruteForceProtector(new InMemoryFailureStorer(),_globalLogger));            
			_container.Register<IErrorPageModelFactory>(new ErrorPageModelFactory());
            
			// SetupProxy must run before GetProxy reads its result; setting DefaultWebProxy makes
			// later WebRequests without their own proxy, including the TestUrl probe, use it.
			Web.SetupProxy(useProxy, proxyConfig);
			System.Net.WebRequest.DefaultWebProxy = Web.GetProxy();
			
			var settings = new StandaloneConnectorSettings(typeof(UsersObjectManager).Assembly, "apiconnectorweb.standaloneconnectorsettings.xml", _globalLogger);
            var disabledConnectors = DeployHelper.GetDisabledConnectors(_deploy);
			// Logs only when at least one connector is disabled; the same list feeds the
			// StandaloneFilter that the factory uses.
			if(disabledConnectors.Any())
			{
                _startupLogger(string.Format("The following {0} connectors have been disabled by the {1} section in deploy.config: ({2})", disabledConnectors.Count, "DisabledConnectors", _deploy.DisabledConnectors));
            }
            
			var factory = new ConnectorFactory(new StandaloneFilter(disabledConnectors));
			var cfg = ConnectorCfgBuilder.BuildInstalledConnectorsCfg(settings);

			_startupLogger("About to create connectors.");

			// Connectors are created here from the embedded settings and the filtered factory; the
			// count is logged afterwards.
			var list = new InstalledConnectors(factory, cfg, _startupLogger);
			_container.Register<IInstalledConnectors>(list);

			_startupLogger("Connectors created. There are " + list.GetInstalledConnectors().Count().ToString() + " connectors registered.");

			// Shares the same factory, provider factory and settings as the connector list.
			_container.Register(new UsersObjectManager(_globalLogger, _deploy, factory, providerFactory, settings));

			_container.Register<IIpFilter>(new IpFilter());
			// The startup check and the exception handlers are in place before the host starts, so
			// failures during hosting are logged.
			_startupChecker.StartupCheck(_startupLogger);
            SetupUnhandledExceptionHandlers(_globalLogger);
            _startupLogger("Starting Self Host.");
			StartSelfHost();
			_startupLogger("Self Host started.");
		}

	    private void StartSelfHost()
	    {
		   // AllowRemoteAccess drives Nancy's RewriteLocalhost, which rewrites the localhost
		   // binding to a wildcard host so the server listens beyond the local machine.
		   var rewriteLocalhost = _deploy.AllowRemoteAccess;
		   _startupLogger("rewriteLocalhost = " + rewriteLocalhost);

		    // Lets Nancy create URL reservations automatically for the current Windows user;
		    // Windows auth adds Negotiate alongside Anonymous, and any other auth type or a null
		    // Auth uses Anonymous only.
		    var hostConfig = new HostConfiguration() {
				UrlReservations = new UrlReservations() {
					CreateAutomatically = true,
					User = WindowsIdentity.GetCurrent().Name
				},
			    RewriteLocalhost = rewriteLocalhost,
				AuthenticationScheme = _deploy.Auth != null && _deploy.Auth.Type == eAuthType.WINDOWS ? AuthenticationSchemes.Negotiate | AuthenticationSchemes.Anonymous : AuthenticationSchemes.Anonymous,
			};

			// Exceptions raised inside Nancy's request handling go only to the global logger.
			hostConfig.UnhandledExceptionCallback = (ex) =>
			{
				_globalLogger.Error(this, ex, "Unhandled Exception (hostConfig.UnhandledExceptionCallback)");
			};

			Uri uri = null;
			if (_deploy.RequireSSL)
			{
				uri = new Uri("https://localhost:" + _deploy.Port);
			}
			else
			{
				uri = new Uri("http://localhost:" + _deploy.Port);
			}

			_startupLogger($"Attempting to bind to {uri} with rewriteLocalhost = {rewriteLocalhost}.");
			_nancyBootstrapper = GetNancyBootStrapper();
			_host = new NancyHost(_nancyBootstrapper, hostConfig, uri);
			_startupLogger("_host created.");

			_globalLogger.Info(this, $"Running on {uri}");
			_startupLogger("About to call _host.Start.");
			// A bind failure is logged to the startup log and rethrown, reaching the catch in
			// StartNonServiceVersion.
			try
			{
				_host.Start();
				_startupLogger("_host.Start called.");
			}
			catch (System.Exception ex)
			{
				_startupLogger("Error on calling _host.Start.");
				_startupLogger(ex.ToString());
				throw;
			}

			// After starting, the base URL is requested to check that it can be reached; null
			// means success, and on failure the message is logged but nothing is thrown, so the
			// server keeps running.
			var url = APIConnectorWeb.Services.Deploy.DeployHelper.GetBaseUrl(_deploy, true);
			var result = TestUrl(url, _deploy.Auth != null && _deploy.Auth.Type == eAuthType.WINDOWS);
			if (result == null)
			{
				_globalLogger.Info(this, "started webserver");
				
				return;
			}

			var helpInfo = APIConnectorBase.ConvertHelpIdToURL("helpid:Install_web_connectors");
			var msg = "There was an error accessing the " + CONSTS.ProductName + " Web Server\n:" + result.GetAsSummaryString(Environment.NewLine, false) + "\n\nIt is recommended that you try following the instructions here:\n\n" + helpInfo + "\n\nUsing the netsh command to check and delete any existing registrations for " + url;

			// A TrustFailure status adds a hint about SSL configuration.
			if (result.WebException?.Status== WebExceptionStatus.TrustFailure)
			{
				msg += "\n\nNOTE - This may be due to an improperly configured SSL setup.";
			}

			_startupLogger(msg);
			_globalLogger.Error(this, result.WebException, msg);


	    }

        private NancyBootstrapper GetNancyBootStrapper()
        {
            return new NancyBootstrapper(_container, _deploy, _userManager, _globalLogger);
		}

        /// <summary>
        /// Returns null when the GET succeeds, or otherwise the parsed web exception details; with
        /// Windows auth, the default network credentials are attached so the Negotiate challenge
        /// can be answered.
        /// </summary>
        private static WebExceptionDetails TestUrl(string url, bool isWinAuth)
        {
            try
            {
                Web.HttpWebRequestGet(url, null, (r) =>
                {
                    if (isWinAuth)
                    {
                        r.Credentials = CredentialCache.DefaultNetworkCredentials;
                    }
                });
            }
            catch (System.Exception e)
            {
                return WebExceptionDetails.FindAndParseWebException(e);
            }

            return null;
        }

		/// <summary>
		/// The bootstrapper is stopped only if _host.Stop succeeds, since both calls share the try
		/// block; the "stopped" log entry and Security.Cleanup run either way.
		/// </summary>
		public void Stop()
		{
			_startupLogger("Stop entered.");
			_startupLogger("About to stop Self Host.");
			try
			{
				_startupLogger("About to call _host.Stop.");
				_host.Stop();
				_startupLogger("_host.Stop called.");
				_nancyBootstrapper.Stop();
			}
			catch (System.Exception e)
			{
                _globalLogger.Error(this, e, "Exception stopping webserver");
			}
			finally
			{
				_globalLogger.Info(this, "stopped webserver");
			}

            Security.Cleanup();
			_startupLogger("Stop exiting.");
        }

        /// <summary>
        /// Both handlers only log; Application.ThreadException is hooked only for WinForms, and the
        /// AppDomain handler wraps the ExceptionObject text in a QwcException because that object
        /// need not be an Exception.
        /// </summary>
        private void SetupUnhandledExceptionHandlers(ILogger logger)
        {
            if(_commandLineArgs.IsWinForms)
            {
                Application.ThreadException += (s, e) =>
                {
                    var msg = $"Application.ThreadException: {e.Exception?.ToString()}";
                    logger.Error(this, e.Exception, $"Application.ThreadException: {e.Exception.Message}");
                };
            }

            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                var msg = $"CurrentDomain.UnhandledException: {e.ExceptionObject?.ToString()}";
                logger.Error(this, new QwcException(msg), msg);
            };
        }

        private static void InitUi(bool isWinForms)
		{
			if (isWinForms)
			{
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
			}
		}

		/// <summary>
		/// Blocks until the UI ends: WinForms returns when the status form closes, the console UI
		/// returns on Q, and with no console input it never returns.
		/// </summary>
		private static void ShowUi(bool isWinForms, Deploy deploy, string runningMessage, Action<string> startupLogger)
		{
			if (isWinForms)
			{
				startupLogger("Starting WinForms UI...");
				Application.Run(new FrmQwcWebStatus(deploy));
			}
			else
			{
				var hasConsoleInput = HasConsoleInput();
				if (hasConsoleInput)
				{
					startupLogger("Starting basic console UI...");
					ShowConsoleUi(runningMessage);
				}
				else
				{
					startupLogger("Not showing UI...");
					ShowNoUi();
				}
			}
		}

		/// <summary>
		/// Console.CursorVisible throws when there is no usable console, and that case counts as
		/// having no input.
		/// </summary>
		private static bool HasConsoleInput()
		{
			var result = false;
			try
			{
				result = Console.CursorVisible;
			}
			catch (Exception)
			{
			}

			return result;
		}

		private static void ShowConsoleUi(string runningMessage)
		{
			Console.WriteLine(runningMessage);
			Console.WriteLine("Press q to quit.");
			ConsoleKeyInfo consoleKey;
			// ConsoleKey.Q matches both q and Q, and every other key keeps the loop waiting.
			while (!(consoleKey = Console.ReadKey()).Key.Equals(ConsoleKey.Q))
			{
			}
			Console.WriteLine("Quitting...");
		}

		/// <summary>
		/// Never returns, so the process keeps serving until it is ended externally, and the Stop
		/// call after ShowUi is not reached.
		/// </summary>
		private static void ShowNoUi()
		{
			while (true)
			{
				Thread.Sleep(int.MaxValue);
			}
		}
	}
}
