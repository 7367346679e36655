using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex.Connector_Services
{
	/// <summary>
	/// The ILogReader side shared by the file logger and the API-call tracker: a directory whose
	/// files, as far as isOurs accepts their names, are the logs, with the file name as id.
	/// </summary>
	internal static class LogDirectory
	{
		/// <summary>
		/// Newest first.
		/// </summary>
		internal static List<LogFile> List(string dir, Func<string, bool> isOurs)
		{
			return new DirectoryInfo(dir).GetFiles()
				.Where(f => isOurs(f.Name))
				.OrderByDescending(f => f.LastWriteTimeUtc)
				.Select(f => new LogFile { ID = f.Name, Size = f.Length, LastWritten = f.LastWriteTime })
				.ToList();
		}

		/// <summary>
		/// Only names isOurs accepts, so an id cannot reach outside the directory.
		/// </summary>
		internal static string PathOf(string dir, string id, Func<string, bool> isOurs, string what)
		{
			if (string.IsNullOrEmpty(id) || id != Path.GetFileName(id) || !isOurs(id))
				throw new ArgumentException($"'{id}' is not {what}.", nameof(id));
			return Path.Combine(dir, id);
		}

		internal static void DeleteIfExists(string path)
		{
			if (File.Exists(path))
				File.Delete(path);
		}
	}
}
