/*
 * Shared startup and shutdown for the app's hosting modes. The constructor finds the app folder
 * and loads the deployment config from a path given on the command line. A derived class then
 * calls StartNonServiceVersion or StartServiceVersion. Both run Start, which sets up globals, SSL,
 * proxy, logging, installed connectors, the provider factory, the users object manager and the
 * licence checks in a fixed order, then hands over to the derived StartSpecificVersion.
 * GetNancyBootStrapper passes the objects Start built to the web layer. Stop runs the derived
 * shutdown and then security cleanup.
 */
namespace APIConnectorWeb.Startup
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Windows.Forms;

    using APIConnectorEngine;
    using APIConnectorEngine.Dalnebex;
    using APIConnectorWeb.Nancy;
    using APIConnectorWeb.Nancy.Users;
    using APIConnectorWeb.Services.Deploy;

    using Common;

    using global::Nancy.TinyIoc;

    using APIConnectorInterfaces;
    using APIConnectorInterfaces.Exceptions;
    using APIConnectorInterfaces.Helpers;
    using APIConnectorInterfaces.Interfaces;
    using APIConnectorInterfaces.Interfaces.Connector_Services;

    public abstract class WebBaseBootstrap // base class for ServiceVersion or SelfHostedVersion
    {
        /// <summary>
        /// Receives every startup message. It is also handed to the command-line parser, so it has
        /// to be set before parsing.
        /// </summary>
        protected readonly Action<string> _startupLogger;
        protected readonly CommandLineArgsParser _commandLineArgs;
        protected readonly string _appRoot;

        protected readonly Deploy _deploy;
        /// <summary>
        /// Stays null until Start creates it from the deploy settings.
        /// </summary>
        protected ILogger _globalLogger;

        /// <summary>
        /// This field, _usersObjectManager and _licenceManager stay null until Start builds them.
        /// GetNancyBootStrapper passes them on as they are at the time of the call.
        /// </summary>
        private ProviderFactory _providerFactory;

        private UsersObjectManager _usersObjectManager;
        /// <summary>
        /// Every bootstrapper that GetNancyBootStrapper creates gets this one container.
        /// </summary>
        private readonly TinyIoCContainer _container = new TinyIoCContainer();
        private ILicenceManager _licenceManager;

        protected WebBaseBootstrap(Action<string> startupLogger) // for ServiceVersion or SelfHostedVersion
        {
            _startupLogger = startupLogger;
            _commandLineArgs = new CommandLineArgsParser(startupLogger);

            // EscapedCodeBase is wrapped in a Uri so that LocalPath gives a plain file path with
            // the escapes decoded. Its folder becomes the root for the config file, the logger and
            // the providers.
            _appRoot = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().EscapedCodeBase).LocalPath);

            // Loading runs in the constructor, so any exception from it comes out when the object
            // is created, before either start method can run.
            _deploy = LoadConfig(_appRoot, _commandLineArgs.RelativeConfigFilePath);
        }

        /// <summary>
        /// Start calls this once, after connectors and users are set up, and passes the result
        /// straight to LicenceChecks.
        /// </summary>
        protected abstract ILicenceManager CreateLicenceManager();

        protected abstract void LicenceChecks(ILicenceManager licenceManager);

        protected abstract void LogSystemInfo();

        protected abstract void InitUi(); 

        protected abstract void StartSpecificVersion(bool isService);

        protected abstract void StopSpecificVersion();

        /// <summary>
        /// Joins the app root with the relative path from the command line. The log shows DEFAULT
        /// only when the joined path is empty. The log line reads deploy.Auth.Type and other
        /// settings, so it expects Load to return an object with Auth set.
        /// </summary>
        private Deploy LoadConfig(string _appRoot, string relativeConfigFilePath)
        {
            string filepath = Path.Combine(_appRoot, relativeConfigFilePath);

            Deploy deploy = DeployHelper.Load(filepath);

            string configFilenameInfo = string.IsNullOrEmpty(filepath) ? "DEFAULT" : filepath;

            _startupLogger($"config = '{configFilenameInfo}' loaded. AuthType = {deploy.Auth.Type}, Port = {deploy.Port}, SSL = {deploy.RequireSSL}, Hostname = {deploy.Hostname}, AllowRemoteAccess = {deploy.AllowRemoteAccess}, AllowConnectorsFileSystemAccess = {deploy.AllowConnectorsFileSystemAccess}");
            return deploy;
        }

        private void SetTrackingIds(Deploy deploy)
        {
        }

        private void SetSystemWideAnalyticsSink()
        {
            // Sets the process-wide sink that AnalyticsLogging uses.
            AnalyticsLogging.SetGlobalSink(new DummyAnalyticsSink());
        }

        protected NancyBootstrapper GetNancyBootStrapper()
        {
            // The connector info is built when this method runs, from the connectors QwcApp holds
            // at that moment, which Start registers.
            Func<IAPIConnectorInfo> getApiConnectorInfo = () => new APIConnectorEngine.WebEdition.WebAPIInfo(QwcApp.GetInstalledConnectors());

            return new NancyBootstrapper(_container, getApiConnectorInfo(), _appRoot, _providerFactory, _usersObjectManager, _licenceManager, _globalLogger, _deploy);
        }

        /// <summary>
        /// Conditional("DEBUG") removes calls to this method from builds without the DEBUG symbol.
        /// The listener it sets ignores every message.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void AddDebugListenerToLogger(object logger)
        {
            // A logger that does not support a simple listener is left as it is.
            var l = logger as ISupportSimpleLogListener;

            if (l != null)
            {
                // for debug purposes only
                l.SetListener((type, msg) => { ;});
            }
        }

        /// <summary>
        /// System info and UI come first, then the interactive check and the .NET check, and only
        /// then Start. Each early return leaves the app unstarted, with only a log line to show
        /// why.
        /// </summary>
        public void StartNonServiceVersion() // for SelfHostedVersion only
        {
            _startupLogger("StartNonServiceVersion entered.");

            LogSystemInfo();

            InitUi();

            // A non-interactive session, such as one run as a service, refuses to start unless the
            // command line asks to skip this check.
            if (!Environment.UserInteractive)
            {
                if (_commandLineArgs.SkipUserInteractiveCheck)
                {
                    _startupLogger("Explicitly ignoring UserInteractive check...");
                }
                else
                {
                    string userInteractiveMessage = "This application must be run in user interactive mode. Please use a server licence for " + CONSTS.ProductName + " and configure as a windows service for server usage.";
                    _startupLogger(userInteractiveMessage);
                    return;
                }
            }

            // Check .NET version on thread that is allowed to showdialogs etc.
            if (EnvironmentHelper.CheckDotNet4_5_2().Item1 == false)
            {
                // When the runtime check fails, WinForms mode lets the user stop startup with
                // Cancel. Other modes only log the message and go on to Start.
                string url = APIConnectorBase.ConvertHelpIdToURL("helpid:Install_web_connectors");

                string dotNetError = "It appears the .NET 4.5.2 or later is not installed on this system " + 
                                     "which is needed for the application to run " + Env.GetOsIndependentNewLines(2) + 
                                     "You will find the link to the download this on the prerequisites section of the help (" + url + ").";

                if (_commandLineArgs.IsWinForms)
                {
                    // Cancel stops here; OK falls through to Start anyway.
                    if (MessageBox.Show(dotNetError, "Incorrect .NET Version", MessageBoxButtons.OKCancel,
                                        MessageBoxIcon.Asterisk) == DialogResult.Cancel)
                    {
                        _startupLogger("Incorrect .NET Version, user cancelled.");
                        return;
                    }

                    _startupLogger("Incorrect .NET Version, user OK'd.");
                }
                else
                {
                    _startupLogger(dotNetError);
                }
            }

            // Turns exceptions from Start into messages. Type-load failures are logged with their
            // loader details. Three known messages get their own text. Anything else gets a
            // general report, shown in a dialog in WinForms mode and logged otherwise.
            try
            {
                Start(false);
            }
            catch (System.Reflection.ReflectionTypeLoadException rtlex)
            {
                _startupLogger("ReflectionTypeLoadException = " + Exceptions.ReflectionTypeLoadExceptionToString(rtlex) + " (" + rtlex + ")");
            }
            catch (Exception unknownEx)
            {
                string unknownExMessage = unknownEx.Message;

                // Known failures are told apart by comparing the exception message exactly with
                // constants, so any other wording falls through to the general error.
                if (unknownExMessage == CONSTS.LICENCE_TIME_LIMIT_EXCEEDED)
                {
                    string licenceTimeLimitExceededMessage = "There is a new version available for download. Please take this opportunity to use the most recent version.";

                    if (_commandLineArgs.IsWinForms)
                    {
                        MessageBox.Show(licenceTimeLimitExceededMessage +
                                        Env.GetOsIndependentNewLines(2) + "You can contact us at " + CONSTS.SupportLink +
                                        " if this does not help.", CONSTS.ProductName + " Startup Error");

                        _startupLogger(unknownExMessage);
                        return;
                    }

                    _startupLogger(licenceTimeLimitExceededMessage);
                    _startupLogger(unknownExMessage);
                    return;
                }

                // A EULA refusal is only logged, with no dialog in either mode.
                if (unknownExMessage == CONSTS.EULA_NOT_ACCEPTED)
                {
                    _startupLogger(unknownExMessage);
                    return;
                }

                if (unknownExMessage == CONSTS.MULTIPLE_INSTANCES_NOT_PERMITTED)
                {
                    string multipleInstanceErrorMessage = "It looks like you have tried to launch multiple instances of " +
                                                          CONSTS.ProductName + " (which is not supported with your current licence)." +
                                                          Env.GetOsIndependentNewLines(2) + "This is often caused by trying to launch " +
                                                          CONSTS.ProductName + " when it is already running (either as a Windows Service or in Desktop mode). " +
                                                          "For example:" + Env.GetOsIndependentNewLines(1) +
                                                          "- Trying to launch " + CONSTS.ProductName +
                                                          " when it was already running." + Env.GetOsIndependentNewLines(1) +
                                                          "- Having the Windows Service version of " + CONSTS.ProductName +
                                                          " running and then trying to launch it again manually." +
                                                          Env.GetOsIndependentNewLines(2) + "In general, if " + CONSTS.ProductName +
                                                          " is already running either you should be able to browse to it at the location configured and shown in the startup log (by default this will be http://localhost:5555/web.)";

                    if (_commandLineArgs.IsWinForms)
                    {
                        MessageBox.Show(multipleInstanceErrorMessage + Env.GetOsIndependentNewLines(2) + "You can contact us at " +
                                        CONSTS.SupportLink + " if this does not help.",
                                        CONSTS.ProductName + " Startup Error");

                        _startupLogger(unknownExMessage);
                        return;
                    }

                    _startupLogger(multipleInstanceErrorMessage);
                    _startupLogger(unknownExMessage);
                    return;
                }

                // The full exception is logged first in every mode, before the dialog or log
                // message that follows.
                _startupLogger("Exception = " + unknownEx);

                string generalErrorMessage = "An unexpected error has occurred [1] - please copy this message (Ctrl+c) and send to " + CONSTS.SupportLink + ":" +
                                             Env.GetOsIndependentNewLines(2) + unknownEx + Env.GetOsIndependentNewLines(2) + unknownEx.InnerException +
                                             Env.GetOsIndependentNewLines(2) + "Please try restarting " + CONSTS.ProductName + ".";

                if (_commandLineArgs.IsWinForms)
                {
                    MessageBox.Show(generalErrorMessage, CONSTS.ProductName + " Startup Error");
                }
                else
                {
                    _startupLogger(generalErrorMessage);
                }
            }

            _startupLogger("StartNonServiceVersion exiting.");
        }

        /// <summary>
        /// Service mode skips the UI, interactive and runtime checks, and lets exceptions from
        /// Start reach the caller.
        /// </summary>
        public void StartServiceVersion() // for ServiceVersion only
        {
            _startupLogger("StartServiceVersion entered.");

            LogSystemInfo();

            Start(true);

            _startupLogger("StartServiceVersion exiting.");
        }

        private void Start(bool isService)
        {
            _startupLogger("Start called. isService = " + isService);

            // The engine version and the base URL resolver are global. The resolver is a lambda,
            // so it reads _deploy each time it is called rather than now.
            Injected.SetEngineVersion(GeneralHelpers.GetEngineVersion());

            Web.InitialiseSupportedSsl();

            Injected.BaseUrlResolver = () => DeployHelper.GetBaseUrl(_deploy, true);

            bool globalLoggerEnabled = _deploy.Providers.UserAPICallLogs.Enabled;
            bool useProxy = _deploy.Proxy.UseProxy;
            // A stored password marked as encrypted goes through MasterDecrypt; a plain one is
            // used as it is.
            string proxyPassword = _deploy.Proxy.ProxyPassword.IsEncrypted
                                            ? _deploy.Proxy.ProxyPassword.Value.MasterDecrypt()
                                            : _deploy.Proxy.ProxyPassword.Value;
            var proxyConfig = new ProxyConfig(_deploy.Proxy.ProxyAddress,
                                              _deploy.Proxy.ProxyUsername,
                                              _deploy.Proxy.ProxyDomain,
                                              proxyPassword);

            LogGlobalSettingsToStartup(_deploy.LoggingLevel, globalLoggerEnabled, useProxy, _deploy.Port, _startupLogger);

            _startupLogger($"Read Global Settings.");

            // Allow an admin to configure the connector file system access
            _startupLogger("FileSystemAccessAllowedPaths='" + _deploy.FileSystemAccessAllowedPathsAsString + "'");

            // LoggingLevel has to name an eLogLevel member exactly, as Enum.Parse requires, or
            // Parse throws and startup stops here.
            var loggerFactory = new LoggerFactory((eLogLevel)Enum.Parse(typeof(eLogLevel), _deploy.LoggingLevel));

            _globalLogger = loggerFactory.GetGlobalLogger(_deploy.Providers, _appRoot);

            // The proxy is set up before any connector or provider work. DefaultWebProxy then
            // makes plain WebRequest calls use the same proxy.
            Web.SetupProxy(useProxy, proxyConfig);

            System.Net.WebRequest.DefaultWebProxy = Web.GetProxy();

            // Connector settings come from an embedded resource in the assembly that holds
            // UsersObjectManager.
            var internalConnectorSettings = new StandaloneConnectorSettings(typeof(UsersObjectManager).Assembly, "apiconnectorweb.standaloneconnectorsettings.xml", _globalLogger);

            _startupLogger("About to call SetInstalledConnectors.");

            QwcApp.SetInstalledConnectors(internalConnectorSettings, _startupLogger);

            _startupLogger($"SetInstalledConnectors called. There are {QwcApp.GetInstalledConnectorCount()} connectors registered.");

            // The provider factory and the users object manager use the logger, logger factory and
            // connector settings made above, so these lines have to stay after them.
            _providerFactory = new ProviderFactory(_deploy.Providers, _appRoot, loggerFactory, _globalLogger, globalLoggerEnabled);

            _usersObjectManager = new UsersObjectManager(_globalLogger, _deploy, _providerFactory, internalConnectorSettings);

            // Licence checks run after connectors and users exist and before the version-specific
            // start. Any exception they throw ends startup before StartSpecificVersion and, in
            // desktop mode, reaches the message handling in StartNonServiceVersion.
            _licenceManager = CreateLicenceManager();

            LicenceChecks(_licenceManager);

            SetTrackingIds(_deploy);

            // make this global then we don't have to pass it around to different routines and simplifies calling syntax
            SetSystemWideAnalyticsSink();

            SetupUnhandledExceptionHandlers(_globalLogger);

            // The derived class starts hosting last, once every shared object exists.
            StartSpecificVersion(isService);
        }

        private static void LogGlobalSettingsToStartup(string loggingLevel, bool logApiCalls, bool useProxy, int port, Action<string> logger)
        {
            logger("");
            logger("Global Settings...");
            logger("LoggingLevel=" + loggingLevel);
            logger("LogAPICalls=" + logApiCalls);
            logger("UseProxy=" + useProxy);
            logger("Port=" + port);
            logger("");
        }

        /// <summary>
        /// Each call adds more handlers; Start calls it once. The ThreadException handler is added
        /// only in WinForms mode. The AppDomain handler wraps ExceptionObject, which is typed as
        /// object, in a QwcException so the logger always gets an Exception.
        /// </summary>
        private void SetupUnhandledExceptionHandlers(ILogger logger)
        {
            if (_commandLineArgs.IsWinForms)
            {
                Application.ThreadException += (s, e) =>
                {
                    string unhandledExceptionString = $"Application.ThreadException: {e.Exception}";
                    logger.Error(this, e.Exception, "Application.ThreadException: " + e.Exception.Message);
                };
            }

            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                string unhandledExceptionString = $"CurrentDomain.UnhandledException: {e.ExceptionObject}";
                var ex = new QwcException(unhandledExceptionString);
                logger.Error(this, ex, unhandledExceptionString);
            };
        }

        public void Stop()
        {
            _startupLogger("Stop entered.");
            // The version-specific shutdown runs before Security.Cleanup.
            StopSpecificVersion();

            Security.Cleanup();
            _startupLogger("Stop exiting.");
        }
    }
}
