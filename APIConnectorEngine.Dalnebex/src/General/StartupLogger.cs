using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace APIConnectorEngine.General
{
	/// <summary>
	/// A plain text log of the program's start-up, one timestamped line per message. A relative
	/// path is taken from the program's folder, not the working directory. Neither method throws.
	/// </summary>
	public class StartupLogger
	{
		private readonly object _lock = new object();
		private readonly string _path;

		public StartupLogger(string path)
		{
			if (string.IsNullOrEmpty(path))
				throw new ArgumentNullException(nameof(path));
			_path = Path.IsPathRooted(path) ? path : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
		}

		public void LogToStartUpLog(string message)
		{
			try
			{
				var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine;
				lock (_lock)
					File.AppendAllText(_path, line, Encoding.UTF8);
			}
			catch (Exception)
			{
				// Start-up must go on even when the log cannot be written.
			}
		}

		public void DeleteLog()
		{
			try
			{
				lock (_lock)
				{
					if (File.Exists(_path))
						File.Delete(_path);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
