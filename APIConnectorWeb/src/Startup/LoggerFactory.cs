/*
 * Builds the global and per-user loggers from provider settings. Each entry point first replaces
 * tokens in the provider's config string: the app root for the global logger, and the app root and
 * user id for user loggers. The result is used as the log directory. GetLogger then picks an
 * implementation by provider name, and every logger built gets the same log level.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorWeb.MiscHelpers;
using APIConnectorWeb.Services.Deploy;
using APIConnectorEngine.Dalnebex.Connector_Services;
using Common;
using APIConnectorInterfaces.Implementations;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorWeb.Startup
{
    public class LoggerFactory
    {
        /// <summary>
        /// Fixed at construction and passed to every file logger this factory creates.
        /// </summary>
        private readonly eLogLevel _logLevel;

        public LoggerFactory(eLogLevel logLevel)
        {
            _logLevel = logLevel;
        }

        public ILogger GetGlobalLogger(Providers providers, string appRoot)
        {
            var configString = WebEditionHelpers.ReplaceAppRootConfigToken(providers.GlobalLogs.Config, appRoot);
            return GetLogger("Global", providers.GlobalLogs, configString);
        }

        public ILogger GetUserLogger(Providers providers, string appRoot, string userId, ILogger globalLogger)
        {
            var configString = WebEditionHelpers.ReplaceConfigTokens(providers.UserLogs.Config, appRoot, userId);
            return GetLogger("User", providers.UserLogs, configString);
        }

        private ILogger GetLogger(string loggingType, Provider logProvider, string configString)
        {
            // A disabled provider returns a NullLogger whatever ProviderImpl says, so an unknown
            // provider name only throws when logging is enabled.
            if (!logProvider.Enabled)
            {
                var nullLogger = new NullLogger();
                nullLogger.Trace(this, $"{loggingType}Logs not enabled, NullLogger created.", null);
                return nullLogger;
            }

            switch (logProvider.ProviderImpl)
            {
                // The plain "FileBasedLogger" name maps to the mutex-based logger, while the
                // NON_MUTEX_BASED name maps to XmlFileLogger.
                case "FileBasedLogger":
                    return CreateFileBasedLogger(configString);

                case "FileBasedLogger_NON_MUTEX_BASED":
                    return CreateXmlFileLogger(configString);

                default:
                    // The message names the log kind and the unknown provider string, for example
                    // "UserLogs provider X not supported."
                    throw new QwcException($"{loggingType}Logs provider {logProvider.ProviderImpl} not supported.");
            }
        }

        private ILogger CreateFileBasedLogger(string logDir)
        {
            // The token-replaced config string is treated purely as a directory path and converted
            // for the current platform.
            logDir = PathHelper.PlatformDependentPath(logDir);
            return new XmlFileLoggerWithMutex(logDir, _logLevel);
        }

        private ILogger CreateXmlFileLogger(string logDir)
        {
            logDir = PathHelper.PlatformDependentPath(logDir);
            return new XmlFileLogger(logDir, _logLevel);
        }

    }
}
