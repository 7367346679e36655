/*
 * Reports the current process id and its Windows performance-counter instance name. A static entry
 * point picks an implementation on first use and keeps it. On Windows, the base class caches both
 * values after the first read. Elsewhere, fixed placeholder values are returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Common;

namespace APIConnectorWeb.MiscHelpers.ProcessHelper
{
    public static class ProcessHelper
    {
        private static IProcessHelper _processHelper;

        /// <summary>
        /// Chosen lazily without locking, so two first callers may each build an instance. Either
        /// result gives the same answers.
        /// </summary>
        private static IProcessHelper InternalProcessHelper
        {
            get
            {
                if (_processHelper == null)
                {
                    if (EnvironmentHelper.IsWindows)
                    {
                        _processHelper = new WindowsProcessHelper();
                    }
                    else
                    {
                        _processHelper = new UnsupportedProcessHelper();
                    }
                }

                return _processHelper;
            }
        }

        public static int CurrentProcessId => InternalProcessHelper.CurrentProcessId;

        public static string CurrentProcessInstanceName => InternalProcessHelper.CurrentProcessInstanceName;
    }

    public class UnsupportedProcessHelper : IProcessHelper
    {
        /// <summary>
        /// -1 matches the "not yet read" marker in BaseProcessHelper, so callers cannot tell an
        /// unsupported platform from an unread id.
        /// </summary>
        public int CurrentProcessId => -1;
        public string CurrentProcessInstanceName => "Unsupported";
    }

    public abstract class BaseProcessHelper : IProcessHelper
    {
        protected static readonly string _unknown = "Unknown";
        /// <summary>
        /// -1 means not yet read; the real id is fetched once and reused.
        /// </summary>
        private int _currentProcessId = -1;
        private string _currentProcessInstanceName;

        public int CurrentProcessId
        {
            get
            {
                if (_currentProcessId < 0)
                {
                    _currentProcessId = Process.GetCurrentProcess().Id;
                }

                return _currentProcessId;
            }
        }

        public string CurrentProcessInstanceName
        {
            get
            {
                // Any exception from the lookup is cached as "Unknown", so a failed lookup is
                // never retried.
                if (_currentProcessInstanceName == null)
                {
                    try
                    {
                        _currentProcessInstanceName = GetCurrentProcessInstanceName();
                    }
                    catch (Exception)
                    {
                        _currentProcessInstanceName = _unknown;
                    }
                }

                return _currentProcessInstanceName;
            }
        }

        /// <summary>
        /// Called at most once per instance, from CurrentProcessInstanceName.
        /// </summary>
        protected abstract string GetCurrentProcessInstanceName();
    }

    public class WindowsProcessHelper : BaseProcessHelper
    {
        protected override string GetCurrentProcessInstanceName()
        {
            var currentProcess = Process.GetCurrentProcess();
            var id = currentProcess.Id;
            var processName = Path.GetFileNameWithoutExtension(currentProcess.ProcessName);

            // Lookup the process name from the pid.
            var performanceCounterCategory = new PerformanceCounterCategory("Process");
            // Several processes with the same name appear as instances that share the name as a
            // prefix, so every candidate is collected and checked by id.
            var instanceNames = performanceCounterCategory
                .GetInstanceNames()
                .Where(inst => inst.StartsWith(processName))
                .ToArray();
            foreach (var instanceName in instanceNames)
            {
                // The counter is opened read-only, and its raw value holds the process id of that
                // instance.
                using (var performanceCounter = new PerformanceCounter("Process", "ID Process", instanceName, true))
                {
                    if ((int)performanceCounter.RawValue == id)
                    {
                        return instanceName;
                    }
                }
            }

            // Returned when no instance matches the pid. It is also cached by the base class.
            return _unknown;
        }
    }
}
