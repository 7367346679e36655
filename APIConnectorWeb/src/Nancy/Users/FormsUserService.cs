/*
 * Stores the forms-authentication users in an XML file and guards Load and Save with one lock, so
 * the two never interleave on an instance. The constructor creates the directory if needed and
 * starts a file watcher whose reload signal is raised again as this service's Reload event. Load
 * turns a missing file or too many users into an exception. Save is refused unless user management
 * was enabled; otherwise it writes a temporary file and copies it over the real one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.Interfaces;

namespace APIConnectorWeb.Nancy.Users
{
    /// <summary>
    /// Keeps the forms users in FILE_NAME (XML of FormsUsers) in the given directory and raises
    /// Reload when the file is changed from outside.
    /// </summary>
    public class FormsUserService : IFormsUserService
    {
        public const string FILE_NAME = "users.xml";

        /// <summary>
        /// One serializer, shared by all instances and calls.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(FormsUsers));

        private readonly string _usersFile;
        private readonly bool _enableUserManagement;
        private readonly int _maxLogins;
        private readonly ILogger _logger;
        private readonly object _lockObject = new object();

        public event ReloadEventHandler Reload;

        public FormsUserService(string usersDir, bool enableUserManagement, int maxLogins, ILogger logger)
        {
            Directory.CreateDirectory(usersDir);
            _usersFile = GetUsersFile(usersDir);
            _enableUserManagement = enableUserManagement;
            _maxLogins = maxLogins;
            _logger = logger;

            var scheduler = new FileWatcherReloadScheduler(_usersFile, logger);
            // Raised again with this service as sender, so subscribers never see the scheduler.
            scheduler.Reload += (s, e) => Reload?.Invoke(this, e);
            scheduler.Start();
        }

        public static string GetUsersFile(string usersDir)
        {
            return Path.Combine(usersDir, FILE_NAME);
        }

        /// <summary>
        /// Throws when the file is missing, unreadable or holds more than the allowed number of
        /// users.
        /// </summary>
        public IEnumerable<FormsUser> Load()
        {
            lock (_lockObject)
            {
                if (!File.Exists(_usersFile))
                    throw new QwcException($"Forms users file '{_usersFile}' does not exist.");

                FormsUsers formsUsers;
                // FileShare.ReadWrite lets the read go ahead while another process holds the file
                // open for writing.
                using (var fs = new FileStream(_usersFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    formsUsers = (FormsUsers)Serializer.Deserialize(fs);

                // A file without a Users element yields an empty list, which passes the limit.
                var users = formsUsers?.Users ?? new List<FormsUser>();
                // Example: with maxLogins 5, six users throw and five load.
                if (users.Count > _maxLogins)
                    throw new QwcException($"There are {users.Count} users in '{_usersFile}', the most allowed is {_maxLogins}.");

                _logger.Trace(this, $"Loaded {users.Count} users from {_usersFile}");
                return users;
            }
        }

        /// <summary>
        /// Only when user management is enabled in deploy.config.
        /// </summary>
        public void Save(IEnumerable<FormsUser> users)
        {
            if (!_enableUserManagement)
                throw new QwcException("User management is not enabled.");

            lock (_lockObject)
            {
                var tempFile = _usersFile + ".tmp";
                // Serializing to a temporary file first means a failure while writing leaves
                // users.xml unchanged.
                using (var stream = File.Create(tempFile))
                    Serializer.Serialize(stream, new FormsUsers { Users = users.ToList() });
                File.Copy(tempFile, _usersFile, true);
                File.Delete(tempFile);
                _logger.Trace(this, $"Saved users to {_usersFile}");
            }
        }
    }
}
