/*
 * Checks access to a file path, either as a bool or by throwing when access is not allowed.
 */
using APIConnectorInterfaces.Exceptions;

namespace APIConnectorInterfaces.Interfaces
{
    public interface IPathPermissionChecker
    {
        bool AllowedAccess(string path);

        void ThrowExceptionIfAccessNotAllowed(string path);
    }
}
