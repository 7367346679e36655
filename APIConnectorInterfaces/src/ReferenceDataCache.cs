using APIConnectorInterfaces.Interfaces;
using System;
using System.Security;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// Pairs a flag saying whether connectors may touch the file system with the checker that
    /// decides per path. NONE and ALL are ready-made presets built on SimpleChecker's
    /// all-or-nothing instances.
    /// </summary>
    public class FileSystemAccess
    {
        public static readonly FileSystemAccess NONE = new FileSystemAccess(false, SimpleChecker.ALLOW_NONE);
        public static readonly FileSystemAccess ALL = new FileSystemAccess(true, SimpleChecker.ALLOW_ALL);

        public readonly bool AllowConnectorsFileSystemAccess;
        public readonly IPathPermissionChecker PathPermissionChecker;

        public FileSystemAccess(bool allow, IPathPermissionChecker pathPermissionChecker)
        {
            AllowConnectorsFileSystemAccess = allow;
            PathPermissionChecker = pathPermissionChecker;
        }
    }

    public class SimpleChecker : IPathPermissionChecker
    {
        /// <summary>
        /// The object initializer can set the private field because it runs inside this class.
        /// </summary>
        public static readonly IPathPermissionChecker ALLOW_NONE = new SimpleChecker() { _allowAll = false } ;
        public static readonly IPathPermissionChecker ALLOW_ALL = new SimpleChecker() { _allowAll = true } ;
        private bool _allowAll;
        /// <summary>
        /// The path is ignored, so every path gets the same answer from one instance.
        /// </summary>
        public bool AllowedAccess(string path)
        {
            return _allowAll;
        }

        /// <summary>
        /// Throws a plain Exception whose message names the path when this instance denies
        /// everything, and does nothing otherwise.
        /// </summary>
        public void ThrowExceptionIfAccessNotAllowed(string path)
        {
            if(!_allowAll)
            {
                throw new Exception("Access to path " + path + " is denied. This can be changed using the FileSystemAccessAllowedPaths setting in deploy.config");
            }
        }
    }
}
