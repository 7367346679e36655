using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex.Connector_Services
{
	/// <summary>
	/// Writes one tab-separated line per API call (start time UTC, milliseconds taken, then the
	/// tracking info) into a file per connector and UTC day ("APICalls_connectorId_yyyy-MM-dd.txt")
	/// in one directory. The ids of ILogReader are those file names. Tracking never throws.
	/// </summary>
	public abstract class FileBasedAPIUsageTrackerGeneric : IAPIUsageTracker
	{
		private const string FILE_PREFIX = "APICalls_";
		private const string FILE_EXTENSION = ".txt";

		protected readonly string LogDir;
		protected readonly ILogger Logger;
		private readonly string _connectorId;

		protected FileBasedAPIUsageTrackerGeneric(string logDir, string connectorId, ILogger logger)
		{
			LogDir = Path.GetFullPath(logDir);
			_connectorId = connectorId;
			Logger = logger;
			Directory.CreateDirectory(LogDir);
		}

		protected abstract void RunLocked(Action action);

		public void TrackAPICall(DateTime start, TrackingInfo trackingInfo)
		{
			var now = DateTime.UtcNow;
			var line = start.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
				+ "\t" + (long)(now - start.ToUniversalTime()).TotalMilliseconds
				+ "\t" + trackingInfo;
			var path = Path.Combine(LogDir, FILE_PREFIX + _connectorId + "_" + now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + FILE_EXTENSION);
			try
			{
				RunLocked(() => File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8));
			}
			catch (Exception e)
			{
				Logger.Warn(this, e, "Could not track an API call in " + path);
			}
		}

		/// <summary>
		/// The call logs of every connector in the directory, newest first.
		/// </summary>
		public IEnumerable<LogFile> GetIDs()
		{
			List<LogFile> files = null;
			RunLocked(() => files = LogDirectory.List(LogDir, IsOurFile));
			return files;
		}

		/// <summary>
		/// Null when there is no such file.
		/// </summary>
		public string GetContents(string id)
		{
			var path = PathOf(id);
			string contents = null;
			RunLocked(() =>
			{
				if (File.Exists(path))
					contents = File.ReadAllText(path, Encoding.UTF8);
			});
			return contents;
		}

		public void Delete(string id)
		{
			var path = PathOf(id);
			RunLocked(() => LogDirectory.DeleteIfExists(path));
		}

		private string PathOf(string id) => LogDirectory.PathOf(LogDir, id, IsOurFile, "an API call log id");

		private static bool IsOurFile(string name)
			=> name.StartsWith(FILE_PREFIX, StringComparison.Ordinal) && name.EndsWith(FILE_EXTENSION, StringComparison.Ordinal);
	}

	/// <summary>
	/// Serialises writers within this process only.
	/// </summary>
	public class FileBasedAPIUsageTracker : FileBasedAPIUsageTrackerGeneric
	{
		private static readonly object _lock = new object();

		public FileBasedAPIUsageTracker(string logDir, string connectorId, ILogger logger) : base(logDir, connectorId, logger)
		{
		}

		protected override void RunLocked(Action action)
		{
			lock (_lock)
			{
				action();
			}
		}
	}

	/// <summary>
	/// Serialises writers across processes with a machine-wide mutex named after the directory.
	/// </summary>
	public class FileBasedAPIUsageTrackerWithMutex : FileBasedAPIUsageTrackerGeneric
	{
		private readonly Mutex _mutex;

		public FileBasedAPIUsageTrackerWithMutex(string logDir, string connectorId, ILogger logger) : base(logDir, connectorId, logger)
		{
			_mutex = Util.GetGloballyAccessibleMutex("FileBasedAPIUsageTrackerWithMutex_" + Security.Hash(LogDir));
		}

		protected override void RunLocked(Action action)
			=> MutexLock.Run(_mutex, nameof(FileBasedAPIUsageTrackerWithMutex), LogDir, action);
	}
}
