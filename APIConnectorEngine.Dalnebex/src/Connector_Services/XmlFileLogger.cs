using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.XML_Config;

namespace APIConnectorEngine.Dalnebex.Connector_Services
{
	/// <summary>
	/// Writes log entries as XML elements (XmlLogEntry), one per line, into a file per UTC day
	/// ("Log_yyyy-MM-dd.txt") in one directory, and keeps the latest error as "LatestError.html"
	/// there. The ids of ILogReader are those file names. Logging never throws.
	/// </summary>
	public abstract class XmlFileLoggerGeneric : ILogger, ILogReader
	{
		public const string LATEST_ERROR_ID = "LatestError.html";
		private const string LOG_FILE_PREFIX = "Log_";
		private const string LOG_FILE_EXTENSION = ".txt";

		protected readonly string LogDir;

		public eLogLevel Level { get; }

		protected XmlFileLoggerGeneric(string logDir, eLogLevel level)
		{
			if (string.IsNullOrEmpty(logDir))
				throw new ArgumentNullException(nameof(logDir));
			LogDir = Path.GetFullPath(logDir);
			Level = level;
			Directory.CreateDirectory(LogDir);
		}

		protected abstract void RunLocked(Action action);

		public void LogToTestOnly(object sender, string msg)
		{
		}

		public void Trace(object sender, string msg, AdditionalInfo additionalInfo = null)
			=> Write(eLogLevel.Trace, sender, msg, null, additionalInfo);

		public void Info(object sender, string msg, AdditionalInfo additionalInfo = null)
			=> Write(eLogLevel.Info, sender, msg, null, additionalInfo);

		public void Warn(object sender, string msg, AdditionalInfo additionalInfo = null)
			=> Write(eLogLevel.Warn, sender, msg, null, additionalInfo);

		public void Warn(object sender, Exception e, string msg, AdditionalInfo additionalInfo = null)
			=> Write(eLogLevel.Warn, sender, msg, e, additionalInfo);

		/// <summary>
		/// Also replaces LatestError.html with this error.
		/// </summary>
		public void Error(object sender, Exception excp, string msg, AdditionalInfo additionalInfo = null)
		{
			if (Write(eLogLevel.Error, sender, msg, excp, additionalInfo))
			{
				var html = new StringBuilder();
				html.Append("<html><body><h3>").Append(Web.HtmlEncode(DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture))).Append("</h3>");
				html.Append("<p>").Append(Web.HtmlEncode(msg ?? "")).Append("</p>");
				if (excp != null)
					html.Append("<pre>").Append(Web.HtmlEncode(excp.ToString())).Append("</pre>");
				html.Append("</body></html>");
				SaveLatestErrorMessageAsHtml(html.ToString());
			}
		}

		public void SaveLatestErrorMessageAsHtml(string contents)
		{
			TryRunLocked(() => File.WriteAllText(Path.Combine(LogDir, LATEST_ERROR_ID), contents ?? "", Encoding.UTF8));
		}

		public string GetLatestErrorMessageAsHtml() => GetContents(LATEST_ERROR_ID);

		/// <summary>
		/// The log files and LatestError.html, newest first.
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
				if (!File.Exists(path))
					return;
				using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				using (var reader = new StreamReader(stream, Encoding.UTF8))
					contents = reader.ReadToEnd();
			});
			return contents;
		}

		public void Delete(string id)
		{
			var path = PathOf(id);
			RunLocked(() => LogDirectory.DeleteIfExists(path));
		}

		private string PathOf(string id) => LogDirectory.PathOf(LogDir, id, IsOurFile, "a log id");

		private static bool IsOurFile(string name)
			=> string.Equals(name, LATEST_ERROR_ID, StringComparison.OrdinalIgnoreCase)
				|| (name.StartsWith(LOG_FILE_PREFIX, StringComparison.OrdinalIgnoreCase) && name.EndsWith(LOG_FILE_EXTENSION, StringComparison.OrdinalIgnoreCase));

		/// <summary>
		/// True when the entry was at or above Level and was written.
		/// </summary>
		private bool Write(eLogLevel level, object sender, string msg, Exception exception, AdditionalInfo additionalInfo)
		{
			if (level < Level)
				return false;
			var now = DateTime.UtcNow;
			var entry = XmlLogEntry.GetXmlVersionOfLog(level, sender, msg, exception, now, additionalInfo).ToString(SaveOptions.DisableFormatting);
			var path = Path.Combine(LogDir, LOG_FILE_PREFIX + now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + LOG_FILE_EXTENSION);
			return TryRunLocked(() => File.AppendAllText(path, entry + Environment.NewLine, Encoding.UTF8));
		}

		private bool TryRunLocked(Action action)
		{
			try
			{
				RunLocked(action);
				return true;
			}
			catch (Exception)
			{
				// A failing logger must not break the caller.
				return false;
			}
		}
	}

	/// <summary>
	/// Serialises writers within this process only.
	/// </summary>
	public class XmlFileLogger : XmlFileLoggerGeneric
	{
		private static readonly object _lock = new object();

		public XmlFileLogger(string logDir, eLogLevel level) : base(logDir, level)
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
	public class XmlFileLoggerWithMutex : XmlFileLoggerGeneric
	{
		private readonly Mutex _mutex;

		public XmlFileLoggerWithMutex(string logDir, eLogLevel level) : base(logDir, level)
		{
			_mutex = Util.GetGloballyAccessibleMutex("XmlFileLoggerWithMutex_" + Security.Hash(LogDir));
		}

		protected override void RunLocked(Action action)
			=> MutexLock.Run(_mutex, nameof(XmlFileLoggerWithMutex), LogDir, action);
	}
}
