/*
 * Under Mono, finds the performance-counter instance name of the current process. It scans the
 * "Process" category for instance names that contain "/mono". For each match, it reads the name
 * through a read-only counter and compares the text before the first slash with the current
 * process id. If nothing matches, it returns _unknown.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace APIConnectorWeb.MiscHelpers.ProcessHelper
{
    public class MonoProcessHelper : BaseProcessHelper
    {
        protected override string GetCurrentProcessInstanceName()
        {
            var pc = new PerformanceCounterCategory("Process");
            var mono = "mono";
            var x = pc.GetInstanceNames().Where(inst => inst.Contains("/" + mono)).ToArray();

            foreach (var s in x)
            {
                using (var pc2 = new PerformanceCounter("Process", "ID Process", s, true))
                {
                    // The prefix before the first '/' is taken as the process id, so an instance
                    // such as "1234/mono" matches when the current process id is 1234.
                    var instanceName = pc2.InstanceName.Split('/')[0];
                    if (instanceName == CurrentProcessId.ToString())
                    {
                        return pc2.InstanceName;
                    }
                }
            }
            return _unknown;
        }
    }
}
