using System;
using System.IO;
using System.Linq;

namespace APIConnectorInterfaces.Helpers
{
    /// <summary>
    /// Facts about the machine and process the host runs in.
    /// </summary>
    public class Env
    {
        protected Env()
        {
        }

        /// <summary>
        /// count copies of Environment.NewLine, the line break of the current OS.
        /// </summary>
        public static string GetOsIndependentNewLines(int count)
        {
            return count <= 0 ? "" : string.Concat(Enumerable.Repeat(Environment.NewLine, count));
        }

        /// <summary>
        /// True when the application folder is a UNC path or on a mapped network drive; false when
        /// unknown.
        /// </summary>
        public static bool IsRunningFromNetworkDrive()
        {
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (string.IsNullOrEmpty(baseDir))
                    return false;
                if (baseDir.StartsWith(@"\\") || new Uri(baseDir).IsUnc)
                    return true;
                var root = Path.GetPathRoot(baseDir);
                return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
