/*
 * Holds the Windows-authentication users from deploy.config as one list built in the constructor,
 * where each admin also receives the admin claim. Lookups by guid, name or access token return the
 * first match in that list, Users before AdminUsers, or null. Password logon, the management
 * members and the lockout settings have nothing to act on: they fail, throw NotSupportedException
 * or return zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.Services.Deploy;

namespace APIConnectorWeb.Nancy.Users
{
    /// <summary>
    /// Used when authentication is Windows: the users are the Users and AdminUsers of deploy.config
    /// (AdminUsers always hold the Admin role). The host signs them in, so Logon always fails and
    /// user management is not supported.
    /// </summary>
    public class WinAuthUserManager : Interfaces.IUserManager
    {
        private readonly List<WindowsUser> _users;

        public WinAuthUserManager(WindowsAuthentication windowsAuthentication, ILogger logger)
        {
            var admins = windowsAuthentication?.AdminUsers ?? new List<WindowsUser>();
            // Adds the admin claim to each admin lacking it, changing the deploy objects
            // themselves. Roles "Reader" become "Reader," followed by the claim, and empty roles
            // become the claim alone.
            foreach (var admin in admins.Where(a => !a.IsAdmin))
                admin.RolesAsString = string.IsNullOrEmpty(admin.RolesAsString) ? Claims.ADMIN_CLAIM : admin.RolesAsString + "," + Claims.ADMIN_CLAIM;
            // A name listed under both Users and AdminUsers is found as its Users entry.
            _users = (windowsAuthentication?.Users ?? new List<WindowsUser>()).Concat(admins).ToList();
            logger.Info(this, $"Windows authentication with {_users.Count} users.");
        }

        public IUser GetUserFromGuid(string guid)
        {
            // Guids match exactly, case included.
            return _users.FirstOrDefault(u => u.Guid == guid);
        }

        public IUser GetUserFromName(string name)
        {
            // Names match ignoring case, under invariant culture rules.
            return _users.FirstOrDefault(u => string.Equals(u.WindowsUserName, name, StringComparison.InvariantCultureIgnoreCase));
        }

        public IUser GetUserFromToken(string token)
        {
            // Users without a token are skipped, so an empty token never matches.
            return _users.FirstOrDefault(u => !string.IsNullOrEmpty(u.AccessToken) && StringHelpers.ConstantTimeEquals(u.AccessToken, token));
        }

        public IEnumerable<FormsUser> GetUsers()
        {
            throw new NotSupportedException("Users are managed in deploy.config under Windows authentication.");
        }

        public FormsUser CreateUser()
        {
            throw new NotSupportedException("Users are managed in deploy.config under Windows authentication.");
        }

        public string GeneratePassword()
        {
            throw new NotSupportedException("Windows users have no password here.");
        }

        public string GenerateToken()
        {
            throw new NotSupportedException("Users are managed in deploy.config under Windows authentication.");
        }

        public void SaveUser(FormsUser user)
        {
            throw new NotSupportedException("Users are managed in deploy.config under Windows authentication.");
        }

        public void Delete(string guid)
        {
            throw new NotSupportedException("Users are managed in deploy.config under Windows authentication.");
        }

        public ILogonResult Logon(string username, string password)
        {
            return new LogonResult(eLogonResultType.Failed);
        }

        public int MaxFailedLogonCount => 0;

        public int LockoutDelayMinutes => 0;

        /// <summary>
        /// The users never change while the program runs.
        /// </summary>
        public event RefreshEventHandler Refresh
        {
            // Handlers are discarded, as nothing here ever raises this event.
            add { }
            remove { }
        }

        public void Cleanup()
        {
        }
    }
}
