using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex.Connector_Services
{
	/// <summary>
	/// Keeps each cached item in a file of one folder. The file is named after the key (characters
	/// other than letters, digits, '-', '_' and '.' become '_', and a hash of the whole key keeps
	/// names apart) and ends in ".cache"; its write time is the item's CreatedAt.
	/// </summary>
	public abstract class FileBasedCacheGeneric : ICache
	{
		private const string EXTENSION = ".cache";
		private static readonly Regex UnsafeChars = new Regex("[^A-Za-z0-9_.-]");

		protected readonly string Folder;
		protected readonly ILogger Logger;

		protected FileBasedCacheGeneric(string folder, ILogger logger)
		{
			Folder = Path.GetFullPath(folder);
			Logger = logger;
			Directory.CreateDirectory(Folder);
		}

		protected abstract void RunLocked(Action action);

		public void ClearCache()
		{
			ClearCache("*", null);
		}

		/// <summary>
		/// searchPattern is a file name pattern ('*' and '?') matched against the item files; with
		/// ifOlderThan only items at least that old go. Returns how many were deleted.
		/// </summary>
		public int ClearCache(string searchPattern, TimeSpan? ifOlderThan)
		{
			var count = 0;
			RunLocked(() =>
			{
				foreach (var file in new DirectoryInfo(Folder).GetFiles(searchPattern ?? "*").Where(f => f.Name.EndsWith(EXTENSION, StringComparison.Ordinal)))
				{
					if (ifOlderThan.HasValue && DateTime.UtcNow - file.LastWriteTimeUtc < ifOlderThan.Value)
						continue;
					file.Delete();
					count++;
				}
			});
			return count;
		}

		public void SaveToCache(string key, string data)
		{
			var path = PathOf(key);
			RunLocked(() => File.WriteAllText(path, data ?? "", Encoding.UTF8));
		}

		public bool DeleteCacheItemIfOlderThan(string key, TimeSpan deleteIfOlderThan)
		{
			var path = PathOf(key);
			var deleted = false;
			RunLocked(() =>
			{
				if (File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) >= deleteIfOlderThan)
				{
					File.Delete(path);
					deleted = true;
				}
			});
			return deleted;
		}

		public string GetFromCache(string key)
		{
			return GetCachedItem(key)?.Data;
		}

		/// <summary>
		/// Null when the key is not cached.
		/// </summary>
		public ICachedItem GetCachedItem(string key)
		{
			var path = PathOf(key);
			CachedItem item = null;
			RunLocked(() =>
			{
				if (File.Exists(path))
					item = new CachedItem(File.GetLastWriteTime(path), File.ReadAllText(path, Encoding.UTF8));
			});
			return item;
		}

		private string PathOf(string key)
		{
			if (key == null)
				throw new ArgumentNullException(nameof(key));
			var safe = UnsafeChars.Replace(key, "_");
			if (safe.Length > 100)
				safe = safe.Substring(0, 100);
			return Path.Combine(Folder, safe + "_" + Security.Hash(key).Substring(0, 16) + EXTENSION);
		}
	}

	/// <summary>
	/// A cached value and when it was stored.
	/// </summary>
	public class CachedItem : ICachedItem
	{
		public CachedItem(DateTime createdAt, string data)
		{
			CreatedAt = createdAt;
			Data = data;
		}

		public DateTime CreatedAt { get; }

		public string Data { get; }
	}

	/// <summary>
	/// Serialises access within this process only.
	/// </summary>
	public class FileBasedCache : FileBasedCacheGeneric
	{
		private static readonly object _lock = new object();

		public FileBasedCache(string folder, ILogger logger) : base(folder, logger)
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
	/// Serialises access across processes with a machine-wide mutex named after the folder.
	/// </summary>
	public class FileBasedCacheWithMutex : FileBasedCacheGeneric
	{
		private readonly Mutex _mutex;

		public FileBasedCacheWithMutex(string folder, ILogger logger) : base(folder, logger)
		{
			_mutex = Util.GetGloballyAccessibleMutex("FileBasedCacheWithMutex_" + Security.Hash(Folder));
		}

		protected override void RunLocked(Action action)
			=> MutexLock.Run(_mutex, nameof(FileBasedCacheWithMutex), Folder, action, () => Logger.Warn(this, "AbandonedMutexException for " + Folder));
	}

	/// <summary>
	/// Stores the values of another cache encrypted with the master encryptor. A value that cannot
	/// be decrypted (e.g. written under another key) reads as not cached.
	/// </summary>
	public class EncryptedCacheWrapper : ICache
	{
		private readonly ICache _cache;
		private readonly ILogger _logger;

		public EncryptedCacheWrapper(ICache cache, ILogger logger)
		{
			_cache = cache;
			_logger = logger;
		}

		public void ClearCache() => _cache.ClearCache();

		public int ClearCache(string searchPattern, TimeSpan? ifOlderThan) => _cache.ClearCache(searchPattern, ifOlderThan);

		public void SaveToCache(string key, string data)
		{
			_cache.SaveToCache(key, DalnebexHelpers.GetMasterEncryptor().Encrypt(data ?? ""));
		}

		public bool DeleteCacheItemIfOlderThan(string key, TimeSpan deleteIfOlderThan) => _cache.DeleteCacheItemIfOlderThan(key, deleteIfOlderThan);

		public string GetFromCache(string key) => GetCachedItem(key)?.Data;

		public ICachedItem GetCachedItem(string key)
		{
			var item = _cache.GetCachedItem(key);
			if (item == null)
				return null;
			try
			{
				return new CachedItem(item.CreatedAt, DalnebexHelpers.GetMasterEncryptor().Decrypt(item.Data));
			}
			catch (Exception e)
			{
				_logger.Warn(this, e, $"Could not decrypt the cached item '{key}', ignoring it.");
				return null;
			}
		}
	}
}
