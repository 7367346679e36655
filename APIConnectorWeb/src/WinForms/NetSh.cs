/*
 * Removes an HTTP URL reservation by running netsh with the "runas" verb, which asks Windows to
 * run it elevated, and waits for it to finish.
 */
using System;
using System.Diagnostics;

namespace APIConnectorWeb.WinForms
{
    public static class UacHelper
    {
        /// <summary>
        /// Blocks until the process ends, and is true only when it exits with code 0.
        /// </summary>
        public static bool RunElevated(string file, string args)
        {
            var p = CreateProcess(args, file);
            p.Start();
            p.WaitForExit();
            return p.ExitCode == 0;
        }

        private static Process CreateProcess(string args, string file)
        {
            var p = new Process();

            p.StartInfo = new ProcessStartInfo
            {
                Verb = "runas",
                Arguments = args,
                FileName = file,
            };
            return p;
        }
    }

    public static class NetSh
    {
        private const string NetshCommand = "netsh";

        /// <summary>
        /// Any exception, including a declined elevation prompt, gives false.
        /// </summary>
        public static bool Delete(string url)
        {
            try
            {
                var parameters = GetParameters(url);
                return UacHelper.RunElevated(NetshCommand, parameters);
            }
            catch (Exception )
            {
                return false;
            }
        }

        internal static string GetParameters(string url)
        {
            return $"http delete urlacl url={url}";
        }
    }
}
