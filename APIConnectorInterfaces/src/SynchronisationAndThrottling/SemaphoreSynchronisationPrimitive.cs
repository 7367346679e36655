using System;
using System.Threading;
using APIConnectorInterfaces.Exceptions;

namespace APIConnectorInterfaces.SynchronisationAndThrottling
{
    /// <summary>
    /// Uses the .NET Semaphore class.
    /// 
    /// <note>Use this class rather than <see cref="SemaphoreSlimSynchronisationPrimitive"/> whenever named objects are required to use system-level named locks (disregarding that named locks are not supported for SemaphoreSlim).</note>
    /// </summary>
    public class SemaphoreSynchronisationPrimitive : ISynchronisationPrimitive, IDisposable
    {
        private readonly Semaphore _semaphore;

        /// <summary>
        /// The count and maximum are both maxConcurrent. If a semaphore with this name already
        /// exists, its original limits remain in place, and the same backslash mapping applies as
        /// for the mutex.
        /// </summary>
        public SemaphoreSynchronisationPrimitive(int maxConcurrent, string name)
        {
            String replace = name.Replace(@"\", @"_");
            try
            {
                _semaphore = new Semaphore(maxConcurrent, maxConcurrent, replace);
            }
            catch (Exception ex)
            {
                throw new APIConnectorException(String.Format("Error creating {0} with name={1}. Exception = {2}.", nameof(SemaphoreSynchronisationPrimitive), name, ex.ToString()), this);
            }
        }

        public bool Wait()
        {
            return _semaphore.WaitOne();
        }

        public void Release()
        {
            // Releasing more times than the semaphore was acquired throws SemaphoreFullException.
            // This happens, for example, when Release follows a failed Wait.
            _semaphore.Release(1);
        }

        public void Dispose()
        {
            _semaphore.Dispose();
        }
    }
}
