using System;
using APIConnectorInterfaces.Interfaces;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// Process-wide hooks the host sets at startup and the engine reads.
    /// </summary>
    public static class Injected
    {
        private static volatile Action<string> _showBalloon;

        /// <summary>
        /// When set, sees every HttpHelper request and may answer it instead of the network.
        /// </summary>
        public static IHTTPRequestInterceptor ApiRequestInterceptor { get; set; }

        /// <summary>
        /// Gives the host's public base URL; null until the host sets it.
        /// </summary>
        public static Func<string> BaseUrlResolver { get; set; }

        /// <summary>
        /// Set once by the host through SetEngineVersion; null before.
        /// </summary>
        public static Version EngineVersion { get; private set; }

        public static void SetEngineVersion(Version version)
        {
            EngineVersion = version;
        }

        public static void SetShowBalloon(Action<string> showBalloon)
        {
            _showBalloon = showBalloon;
        }

        /// <summary>
        /// Shows a notification through the host's handler; false when none is set or it threw.
        /// </summary>
        public static bool ShowBalloon(string message)
        {
            var handler = _showBalloon;
            if (handler == null)
                return false;
            try
            {
                handler(message);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
