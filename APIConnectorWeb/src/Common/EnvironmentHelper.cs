using System;
using System.IO;
using Microsoft.Win32;

namespace Common
{
    /// <summary>
    /// Facts about the machine the program runs on.
    /// </summary>
    public static class EnvironmentHelper
    {
        /// <summary>
        /// The "Release" value of .NET Framework 4.7.2 in the registry.
        /// </summary>
        private const int DOT_NET_4_7_2_RELEASE = 461808;

        public static bool IsWindows => Path.DirectorySeparatorChar == '\\';

        /// <summary>
        /// Item1 is true when .NET Framework 4.7.2 or later is installed, Item2 says what was found.
        /// Off Windows the program runs on Mono, which provides the framework it is built for.
        /// </summary>
        public static Tuple<bool, string> CheckDotNet4_7_2()
        {
            if (!IsWindows)
                return Tuple.Create(true, "Mono " + Environment.Version);
            try
            {
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                    .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                {
                    var release = key?.GetValue("Release") as int?;
                    return Tuple.Create(release >= DOT_NET_4_7_2_RELEASE, "Release=" + (release?.ToString() ?? "none"));
                }
            }
            catch (Exception e)
            {
                return Tuple.Create(false, e.Message);
            }
        }
    }
}
