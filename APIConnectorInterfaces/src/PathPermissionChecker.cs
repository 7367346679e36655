/*
 * Decides whether the program may read and write a file-system path, in one of three modes chosen
 * from the list passed in. A lone "*" allows everything, an empty or null list denies everything,
 * and any other list is used as a white list. In white-list mode the constructor builds a
 * permission set granting execution plus read/write on the listed paths. Each check then creates a
 * sandboxed AppDomain with that grant, runs CheckerRunInOwnAppDomain inside it to demand file
 * access, and unloads the domain; the full path must also lie under a listed entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Permissions;
 
namespace APIConnectorInterfaces
{
    public class PathPermissionChecker : Interfaces.IPathPermissionChecker
    {
        private const string DOMAIN_NAME = "PathPermissionChecker-AppDomain";
        public enum eMode { AllowAll, AllowNone, AllowWhiteList }
        /// <summary>
        /// Set by the constructor from the list, but public and writable, so later assignments
        /// change how allowedRead behaves.
        /// </summary>
        public eMode Mode = eMode.AllowNone;

        public static readonly Interfaces.IPathPermissionChecker ALLOW_ALL = new PathPermissionChecker(new[] { "*" });
        public static readonly Interfaces.IPathPermissionChecker ALLOW_NONE = new PathPermissionChecker(null);

        /// <summary>
        /// permSet, adSetup, assemblyFile and typeName are assigned only in AllowWhiteList mode,
        /// the only mode in which checkAcrossAppDomain runs.
        /// </summary>
        private readonly PermissionSet permSet;
        private readonly AppDomainSetup adSetup;
        private readonly string assemblyFile;
        private readonly string typeName;
         
        private const FileIOPermissionAccess FILE_IO = FileIOPermissionAccess.Read | FileIOPermissionAccess.Write;
        private readonly IEnumerable<string> WhiteListedPaths;

        /// <summary>
        /// A null list is treated as empty, so it denies everything. Empty entries in a white list
        /// are skipped, and an entry the permission class rejects raises an DalnebexException.
        /// </summary>
        public PathPermissionChecker(IEnumerable<string> whiteListedPaths)
        {
            if(whiteListedPaths == null)
            {
                whiteListedPaths = new string[] { };  
            }

            this.WhiteListedPaths = whiteListedPaths;
            if (whiteListedPaths.Count() == 0)
            {
                Mode = eMode.AllowNone;
                return;
            }
            // "*" is special only as the sole entry; inside a longer list it is passed to
            // AddPathList like any other path.
            if (whiteListedPaths.Count() == 1 && whiteListedPaths.First() == "*")
            {
                Mode = eMode.AllowAll;
                return;
            }
            else
            {
                Mode = eMode.AllowWhiteList;

                // The sandbox domain loads this same assembly from its file and creates the nested
                // checker type by name, so both are recorded here.
                assemblyFile = typeof(PathPermissionChecker).Assembly.ManifestModule.FullyQualifiedName;
                typeName = typeof(CheckerRunInOwnAppDomain).FullName;
                 
                permSet = new PermissionSet(PermissionState.None);
                // Add rights to execute (in order to run our CheckFileExists method) 
                var fiop = new FileIOPermission(PermissionState.None);

                // Add our list of whitelisted paths to the filesystem permission class 
                this.WhiteListedPaths.Where(a => !String.IsNullOrEmpty(a)).ToList().ForEach(p =>
                                                         {
                                                             try
                                                             {
                                                                 fiop.AddPathList(FILE_IO, 
                                                                                  p);
                                                             }
                                                             catch (ArgumentException ex)
                                                             {
                                                                 throw new Exceptions.DalnebexException(String.Format("Error adding path '{0}' to whitelist ({1})", p, ex.Message));
                                                             }
                                                         });

                // The grant holds only execution rights and read/write on the listed paths, so
                // inside the domain a demand for any other path fails.
                permSet.AddPermission(new SecurityPermission(
                                                             SecurityPermissionFlag.Execution));
                permSet.AddPermission(fiop);
            }


            adSetup = new AppDomainSetup
                          {
                              ApplicationBase = AppDomain.CurrentDomain.BaseDirectory
                          };
        }

        private bool checkAcrossAppDomain(String path)
        {
            // A new domain is created and unloaded on every check, so each call pays for domain
            // setup; finally unloads it even when instantiation or the check throws.
            var ad = AppDomain.CreateDomain(DOMAIN_NAME, null, adSetup, permSet, null);
    
                    try
                    {
                        // Unwrap returns a proxy because the type derives from MarshalByRefObject,
                        // so Allowed runs inside the restricted domain rather than in the
                        // caller's.
                        var pc = (CheckerRunInOwnAppDomain)ad.CreateInstanceFrom(assemblyFile, typeName).Unwrap();                      
                        return  pc.Allowed(path);
                    }
                    finally
                    {
                        AppDomain.Unload(ad);
                    }       
        }
        
        public class CheckerRunInOwnAppDomain : MarshalByRefObject
        {
            // NOTE: very important that this NOT be inlined for the purposes of permission demands!
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
            public  Boolean Allowed(String path)
            {
                return allowed(path);
            }

            /// <summary>
            /// Demand succeeds only if the sandbox grant covers read and write on the path. A
            /// SecurityException gives false, while an ArgumentException from a malformed path
            /// becomes a plain Exception naming the path.
            /// </summary>
            private Boolean allowed(String path)
            {
                try
                {
                    FileIOPermission fiop;
                    fiop = new FileIOPermission(FileIOPermissionAccess.Read | FileIOPermissionAccess.Write, path);
                    fiop.Demand();
                    return true;
                }
                catch (ArgumentException ex)
                {
                    throw new Exception(String.Format("Error checking path '{0}' ({1})", path, ex.Message));
                }
                catch (SecurityException)
                {
                    return false;
                }
            }
 
        }
 
        public bool AllowedAccess(String path)
        {
            // Null or empty paths are rejected before the mode is looked at, even in AllowAll.
            if (String.IsNullOrEmpty(path))
                throw new Exceptions.DalnebexException("Attempting to check access permission for null or empty path.");

            return allowedRead(path);
        }

        public void ThrowExceptionIfAccessNotAllowed(string path)
        {
            if (!AllowedAccess(path)) throw new Exception(String.Format("Access to path {0} is denied.",path));
        }

        /// <summary>
        /// Both sides are made absolute and lose any trailing separator before comparing, and case
        /// is ignored unless the separator is '/'. On Windows, entry C:\Data\ becomes C:\Data, so
        /// C:\data\x.txt matches through the appended separator, while C:\Database does not, as it
        /// neither equals C:\Data nor starts with C:\Data\.
        /// </summary>
        private bool isUnderWhiteListedPath(string path)
        {
            var comparison = System.IO.Path.DirectorySeparatorChar == '/' ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var full = System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            return WhiteListedPaths.Where(a => !String.IsNullOrEmpty(a))
                .Select(a => System.IO.Path.GetFullPath(a).TrimEnd(System.IO.Path.DirectorySeparatorChar))
                .Any(allowed => full.Equals(allowed, comparison) || full.StartsWith(allowed + System.IO.Path.DirectorySeparatorChar, comparison));
        }

        private bool allowedRead(string path)
        {
            Boolean retval = false;
            switch (Mode)
            {
                case eMode.AllowAll:
                    retval = true;
                    break;
                case eMode.AllowNone:
                    retval = false;
                    break;
                case eMode.AllowWhiteList:
                    // Mono does not enforce code access security, so there the sandbox's demand
                    // always succeeds: the path must also lie under one of the white-listed paths.
                    retval = checkAcrossAppDomain(path) && isUnderWhiteListedPath(path);
                    break;
                // Reached only if Mode holds a value outside the three named members, such as one
                // cast from an integer.
                default:
                    throw new Exception(String.Format("Unsupported Mode={0}", Mode));
            }
            return retval;
        }
    }
}
