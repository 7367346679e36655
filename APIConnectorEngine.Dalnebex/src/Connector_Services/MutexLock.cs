using System;
using System.Threading;

namespace APIConnectorEngine.Dalnebex.Connector_Services
{
	/// <summary>
	/// Runs an action while holding a machine-wide mutex, for the file-based services' "WithMutex"
	/// variants.
	/// </summary>
	internal static class MutexLock
	{
		internal static readonly TimeSpan TIMEOUT = TimeSpan.FromSeconds(3);

		/// <summary>
		/// Throws TimeoutException when the mutex is not had within 3 s. An abandoned mutex is owned
		/// by this thread even so; onAbandoned, when given, is told about it.
		/// </summary>
		internal static void Run(Mutex mutex, string owner, string what, Action action, Action onAbandoned = null)
		{
			bool acquired;
			try
			{
				acquired = mutex.WaitOne(TIMEOUT, false);
			}
			catch (AbandonedMutexException)
			{
				onAbandoned?.Invoke();
				acquired = true;
			}
			if (!acquired)
				throw new TimeoutException($"{owner}: could not get the mutex for {what} within {TIMEOUT}.");
			try
			{
				action();
			}
			finally
			{
				mutex.ReleaseMutex();
			}
		}
	}
}
