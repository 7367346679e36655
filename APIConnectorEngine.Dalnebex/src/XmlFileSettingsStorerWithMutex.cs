using System;
using System.Threading;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex
{
	/// <summary>
	/// This class handles locking of the file properly and deals with Mutex.
	/// </summary>
	public class XmlFileSettingsStorerWithMutex : XmlFileSettingsStorerGeneric
	{
		private static readonly TimeSpan NORMAL_TIMEOUT = TimeSpan.FromSeconds(1);
		private static readonly TimeSpan MAX_TIMEOUT = TimeSpan.FromSeconds(3);

		private readonly Mutex _mutex;

		public XmlFileSettingsStorerWithMutex(string settingsFilePath, ILogger logger) : base(settingsFilePath, logger)
		{
			// The mutex name comes from a hash of the path, so every process using the same path
			// string shares one lock while other files stay independent.
			var uniqueId = "XmlFileSettingsStorerWithMutex" + "_" + Security.Hash(settingsFilePath);
			_mutex = Util.GetGloballyAccessibleMutex(uniqueId);
		}

		/// <summary>
		/// Waits 1 s, warns, then waits 3 s more; after about 4 s in all it throws TimeoutException
		/// instead of running without the lock.
		/// </summary>
		protected override void RunLocked(Action action)
		{
			bool lockAquired = false;

			try
			{
				try
				{
					lockAquired = _mutex.WaitOne(NORMAL_TIMEOUT, false);
					if (!lockAquired)
					{
						Logger.Warn(this, $"{nameof(XmlFileSettingsStorerWithMutex)}: Could not get mutex for {SettingsFilePath} in {NORMAL_TIMEOUT}, retrying...");

						// A second shot at it
						lockAquired = _mutex.WaitOne(MAX_TIMEOUT, false);
					}

					// If we didn't get the lock, we are hanging so badly that there is something seriously wrong.
					// Let's throw a TimeOutException rather than run anyway, which may cause an IOException when we try access the files.
					if (!lockAquired)
						throw new TimeoutException($"{nameof(XmlFileSettingsStorerWithMutex)}: Could not get mutex for {SettingsFilePath} after {NORMAL_TIMEOUT} and then {MAX_TIMEOUT} - throwing TimeoutException.");

					// Otherwise we got a lock and we can now rely on the current thread being the only thread that is accessing the settings file
				}
				catch (AbandonedMutexException)
				{
					// WaitOne grants ownership to this thread even when it throws
					// AbandonedMutexException, so it must still be released below.
					Logger.Warn(this, "AbandonedMutexException for " + SettingsFilePath);

					// Abandoned mutexes can only happen when a thread holding the mutex terminates
					// We still have the lock, albeit from the old thread though
					lockAquired = true;
				}

				action();
			}
			finally
			{
				// Release only when owned; ReleaseMutex from a non-owning thread throws.
				if (lockAquired)
					_mutex.ReleaseMutex();
			}
		}
	}
}
