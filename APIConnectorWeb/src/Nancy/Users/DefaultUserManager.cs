/*
 * A user manager that knows only the DefaultNancyUser instance: it returns that user for a
 * matching name or token and null for any other input. Lookup by GUID, listing, creating, saving
 * and deleting users, password and token generation, logon, the two lockout settings and
 * subscribing to Refresh all throw NotImplementedException. Callers using this manager can
 * therefore only resolve the default user.
 */
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.MiscHelpers;
using System;
using System.Collections.Generic;

namespace APIConnectorWeb.Nancy.Users
{
    public class DefaultUserManager : Interfaces.IUserManager
    {
        private readonly IUser _defaultUser = DefaultNancyUser.Instance;

        public IUser GetUserFromGuid(string guid)
        {
            throw new NotImplementedException();
        }

        public IUser GetUserFromName(string name)
        {
            // Matches ignoring case under the invariant culture, so "admin (default)" also returns
            // the default user; because Equals is called on the stored name, a null argument gives
            // false rather than an exception.
            if (_defaultUser.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
            {
                return _defaultUser;
            }
            return null;
        }

        public IUser GetUserFromToken(string token)
        {
            // Only an exact match of the default user's token, compared through the
            // ConstantTimeEquals helper rather than ==, returns that user.
            if (APIConnectorInterfaces.Helpers.StringHelpers.ConstantTimeEquals(_defaultUser.AccessToken, token))
            {
                return _defaultUser;
            }
            return null;
        }

        public IEnumerable<FormsUser> GetUsers()
        {
            throw new NotImplementedException();
        }

        public FormsUser CreateUser()
        {
            throw new NotImplementedException();
        }

        public string GeneratePassword()
        {
            throw new NotImplementedException();
        }

        public string GenerateToken()
        {
            throw new NotImplementedException();
        }

        public void SaveUser(FormsUser user)
        {
            throw new NotImplementedException();
        }

        public void Delete(string guid)
        {
            throw new NotImplementedException();
        }

        public ILogonResult Logon(string username, string password)
        {
            throw new NotImplementedException();
        }

        public int MaxFailedLogonCount
        {
            get { throw new NotImplementedException(); }
        }

        public int LockoutDelayMinutes
        {
            get { throw new NotImplementedException(); }
        }

        public event RefreshEventHandler Refresh
        {
            add { throw new NotImplementedException(); }
            // Removing a handler does nothing, unlike add, so unsubscribing does not throw.
            remove { }
        }

        public void Cleanup()
        {
            
        }
    }
}
