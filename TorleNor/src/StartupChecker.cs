/*
 * Stops a second copy of the program from running: unless multiple instances are allowed, it gets
 * a globally accessible mutex named after the assembly's Guid attribute and throws a QwcException
 * when that mutex can't be accessed.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace TorleNor
{
    internal sealed class StartupChecker
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Kept in a field so the mutex stays referenced after the check returns.
        /// </summary>
        private Mutex _runningInstanceMutex;

        public void StartupCheck(Action<string> startupLogger)
        {
            // Makes concurrent calls on the same checker run one at a time.
            lock (_lock)
            {
                startupLogger($"Checking for other running instances...");
                if (CONSTS.AllowMultipleInstances)
                    return;

                // GetValue(0) throws if the assembly has no GuidAttribute.
                var assemblyGuid = ((GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false).GetValue(0))
                    .Value;

                try
                {
                    _runningInstanceMutex = Util.GetGloballyAccessibleMutex(assemblyGuid, out var canAccessMutex);
                    if (!canAccessMutex)
                        throw new QwcException(CONSTS.MULTIPLE_INSTANCES_NOT_PERMITTED);
                }
                catch (UnauthorizedAccessException e)
                {
                    // Denied access is reported the same way as another running instance.
                    throw new QwcException(CONSTS.MULTIPLE_INSTANCES_NOT_PERMITTED, e);
                }
            }
        }
    }
}
