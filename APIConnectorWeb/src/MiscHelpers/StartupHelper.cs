/*
 * Startup guards that check for the configs, Connectors, EmailTemplates and Web folders under
 * AppDomain.CurrentDomain.BaseDirectory. Each method builds the full path from a fixed folder name
 * and throws InvalidOperationException, with that path in the message, when the folder is absent.
 * Nothing is created or returned, and the checks do not depend on each other, so they can run in
 * any order.
 */
using System;
using System.IO;

namespace APIConnectorWeb.MiscHelpers
{
    public static class StartupHelper
    {
        /// <summary>
        /// Throw an InvalidOperationException if the configs directory does not exist.
        /// </summary>
        public static void CheckConfigsDir()
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configs");
            // Directory.Exists also returns false when the path names a file or cannot be
            // accessed, so those cases throw here too.
            if (!Directory.Exists(folder))
            {
                throw new InvalidOperationException($"Configs dir '{folder}' does not exist!");
            }
        }
        /// <summary>
        /// Throw an InvalidOperationException if the Connectors directory does not exist.
        /// </summary>
        public static void CheckConnectorsDir()
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Connectors");
            if (!Directory.Exists(folder))
            {
                throw new InvalidOperationException($"Connectors dir '{folder}' does not exist!");
            }
        }
        /// <summary>
        /// Same guard for the EmailTemplates folder.
        /// </summary>
        public static void CheckEmailTemplateDir()
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EmailTemplates");
            if (!Directory.Exists(folder))
            {
                throw new InvalidOperationException($"EmailTemplates dir '{folder}' does not exist!");
            }
        }

        /// <summary>
        /// Same guard for the Web folder.
        /// </summary>
        public static void CheckWebDir()
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web");
            if (!Directory.Exists(folder))
            {
                throw new InvalidOperationException($"Web dir '{folder}' does not exist!");
            }
        }
    }
}
