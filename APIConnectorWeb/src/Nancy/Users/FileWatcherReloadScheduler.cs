using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;
using System.IO;
using System.Threading;

namespace APIConnectorWeb.Nancy.Users
{
    /// <summary>
    /// Raises Reload when the watched users file is created or changed. Bursts of events are
    /// collapsed into one reload at most every MinUpdateMs.
    /// </summary>
    public class FileWatcherReloadScheduler : IReloadScheduler
    {
        public static readonly int MinUpdateMs = 10 * 1000;
        public static readonly int SafetyDelayMs = 3 * 1000;

        public event ReloadEventHandler Reload;

        private readonly string _usersFile;
        private readonly ILogger _logger;
        private FileSystemWatcher _watcher;
        private DateTime _lastUpdateDateTime;
        private readonly object _lockObject = new object();
        private readonly TimeSpan _minUpdateTimeSpan = TimeSpan.FromMilliseconds(MinUpdateMs);

        public FileWatcherReloadScheduler(string usersFile, ILogger logger)
        {
            _usersFile = usersFile;
            _logger = logger;
        }

        public void Start()
        {
            FileInfo fileInfo = new FileInfo(_usersFile);

            _watcher = new FileSystemWatcher();
            // Watches the file's directory and filters on its name. This is needed because
            // FileSystemWatcher watches directories, not single files.
            _watcher.Path = fileInfo.Directory.FullName;
            _watcher.Filter = fileInfo.Name;

            // Add event handlers.
            _watcher.Created += OnChanged;
            _watcher.Changed += OnChanged;

            // Begin watching.
            _watcher.EnableRaisingEvents = true;

            _logger.Trace(this, $"Watching file {_usersFile}");
        }

        private void OnChanged(object source, FileSystemEventArgs e)
        {
            // This likes to fire twice as you copy the file in, so try and ensure we do NOT
            // reload multiple times by using a mutex.
            lock (_lockObject)
            {
                // Ignore if events ar occurring too close together.
                if (DateTime.Now < _lastUpdateDateTime + _minUpdateTimeSpan)
                {
                    return;
                }

                try
                {
                    // Prevent any further reloads of this file.
                    _watcher.EnableRaisingEvents = false;

                    // Wait for probably still being copied.
                    Thread.Sleep(SafetyDelayMs);

                    // Store for comparison.
                    _lastUpdateDateTime = DateTime.Now;

                    _logger.Trace(this, $"File {_usersFile} changed, triggering reload.");
                    Reload?.Invoke(this, EventArgs.Empty);
                }
                finally
                {
                    // Watching always resumes, even if a Reload handler throws.
                    _watcher.EnableRaisingEvents = true;
                }
            }
        }
    }
}
