using System;
using System.Threading;

namespace APIConnectorInterfaces.SynchronisationAndThrottling
{
    /// <summary>
    /// Uses the .NET SemaphoreSlim class.
    /// 
    /// <note>Use this class rather than <see cref="SemaphoreSynchronisationPrimitive"/> since it is much simpler.</note>
    /// </summary>
    public class SemaphoreSlimSynchronisationPrimitive : ISynchronisationPrimitive, IDisposable
    {
        private readonly SemaphoreSlim _semaphoreSlim;

        /// <summary>
        /// The initial count is maxConcurrent, so that many callers may hold it at once. Because no
        /// maximum is set, extra Release calls raise the count above this limit.
        /// </summary>
        public SemaphoreSlimSynchronisationPrimitive(int maxConcurrent)
        {
            _semaphoreSlim = new SemaphoreSlim(maxConcurrent);
        }

        public bool Wait()
        {
            // Blocks with no timeout, so it always returns true.
            _semaphoreSlim.Wait();
            return true;
        }

        public void Release()
        {
            _semaphoreSlim.Release();
        }

        public void Dispose()
        {
            _semaphoreSlim.Dispose();
        }
    }
}
