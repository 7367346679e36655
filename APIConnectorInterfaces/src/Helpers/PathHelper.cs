using System.IO;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// Paths from configuration files written on either Windows or Unix.
    /// </summary>
    public static class PathHelper
    {
        /// <summary>
        /// Uses the separator of the current OS for both '\' and '/'; null gives null.
        /// </summary>
        public static string PlatformDependentPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path.Replace('/', '\\');
        }
    }
}
