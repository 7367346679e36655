using System;
using System.Diagnostics;
using System.Threading;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;

namespace APIConnectorInterfaces.SynchronisationAndThrottling
{
    /// <summary>
    /// Uses the Windows Mutex to allow executions across threads to halt until the Mutex is freed by the thread currently having aquired the Mutex.
    /// </summary>
    public class MutexSynchronisationPrimitive : ISynchronisationPrimitive, IDisposable
    {
        private readonly Mutex _mutex;

        public MutexSynchronisationPrimitive( string name)
        {
            // Backslashes are replaced because a backslash in a kernel object name marks a
            // namespace prefix. As a result, "a\b" and "a_b" map to the same mutex.
            String replace = name.Replace(@"\", @"_");
            try
            {
                _mutex = Util.GetGloballyAccessibleMutex(replace);
            }
            catch (Exception ex)
            {
                throw new APIConnectorException(String.Format("Error creating {0} with name={1}. Exception = {2}.",nameof(MutexSynchronisationPrimitive),name,ex.ToString()),this);
            }
        }

        /// <summary>
        /// Only one flag is kept per instance, so one instance should not be shared by threads that
        /// hold the mutex at once.
        /// </summary>
        bool _hashandle = false;

        /// <summary>
        /// Blocks execution until the mutex has been acquired
        /// </summary>
        public bool Wait()
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // WaitOne with no timeout blocks until the mutex is acquired, so the timeout
                // branch is reached only if it returns false.
                _hashandle = _mutex.WaitOne();

                if (!_hashandle)
                {
                    throw new TimeoutException(String.Format("{0} could not acquire Mutex in {1}.",nameof(MutexSynchronisationPrimitive),sw.Elapsed));
                }
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this thread, so it counts as held.
                _hashandle = true;
            }
            return _hashandle;
        }

        public void Release()
        {
            // Releasing only when held avoids an exception when Release follows a failed Wait. The
            // release must run on the thread that acquired the mutex.
            if (_hashandle)
            {
                 _mutex.ReleaseMutex();
                _hashandle = false;
            }
        }

        /// <summary>
        /// Frees all resources
        /// </summary>
        public void Dispose()
        {
            _mutex.Dispose();
        }
    }
}
