/*
 * Entry point that starts with a fresh startup log, reads the command-line options and the deploy
 * configuration relative to the executable's folder, and runs the queued configuration upgrades.
 * It then hands control to WebBootstrap to run the desktop (non-service) host, which returns only
 * when that host has finished. Any exception escaping these steps goes to the console and, if
 * writing still works, to the startup log.
 */
using System;
using System.IO;
using System.Reflection;
using APIConnectorEngine.General;
using APIConnectorEngine.Dalnebex;
using APIConnectorWeb.Nancy.Users;
using APIConnectorWeb.Services.Deploy;
using APIConnectorWeb.Startup;
using APIConnectorWeb.Upgrades;
using APIConnectorWeb;

namespace TorleNor
{
    static class Program
    {
        /// <summary>
        /// Created first in Main so that every later step, including the catch block, can write to
        /// it.
        /// </summary>
        private static StartupLogger _logger;

        [STAThread]
        static void Main()
        {
            _logger = new StartupLogger(APIConnectorInterfaces.CONSTS.StartupLogFile);
            // Clears the previous run's log, so the file only reflects this startup.
            _logger.DeleteLog();
            _logger.LogToStartUpLog("Main entered.");

            try
            {
                // Wraps the logger as a plain Action<string>, which is the form the parser, deploy
                // loader, upgrader and bootstrap take.
                Action<string> startupLogger = (s) =>
                {
                    _logger.LogToStartUpLog(s);
                };

                var commandLineArgsParser = CommandLineArgsParser.Create(startupLogger);
                // Converts the assembly's escaped code base through Uri.LocalPath into a
                // file-system folder, so the config lookup does not depend on the current working
                // directory.
                var appRoot = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().EscapedCodeBase).LocalPath);

                var deploy = DeployHelper.LoadConfig(startupLogger, appRoot, commandLineArgsParser.RelativeConfigFilePath);
                // Upgrades are added in order and run together, with the command line's
                // SkipUpgrades flag passed to Upgrade.
                var upgrader = new Upgrader(startupLogger);
                upgrader.Add(new UpgradeFormsAuthSecrets(deploy));
                upgrader.Add(new UpgradeFormsAuthLoadAccessTokens(appRoot, deploy));
                upgrader.Upgrade(commandLineArgsParser.SkipUpgrades);
                var b = new WebBootstrap(startupLogger, commandLineArgsParser, appRoot, deploy);

                startupLogger($"Attempting to start {APIConnectorInterfaces.CONSTS.ProductName}.");
                b.StartNonServiceVersion();
            }
            catch (Exception e)
            {
                var msg = $"Error starting {APIConnectorInterfaces.CONSTS.ProductName}: {e}";
                Console.WriteLine(msg);
                // Nested try so that a failure to write the log still reaches the console instead
                // of escaping Main.
                try
                {
                    _logger.LogToStartUpLog(msg);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error writing startup log: " + ex);
                }
            }
        }
    }
}
