/*
 * Keeps an in-memory list of forms-authentication users, sorted by name and backed by
 * IFormsUserService, and serves lookups, edits and logons from it. InitialLoad must run before any
 * lookup, because _users is assigned only by LoadValidateAndSort. Each edit mutates the list,
 * validates the whole set, saves it, then reloads from the service so memory matches what was
 * stored. Reloads requested by the service arrive through its Reload event, and each successful
 * load, reload or save raises Refresh. _users is the shared state, guarded by _lockObject.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using APIConnectorInterfaces.Helpers;

namespace APIConnectorWeb.Nancy.Users
{
    public sealed class FormsAuthUserManager : Interfaces.IUserManager
    {
        private readonly IFormsUserService _formsUserService;
        private readonly IPasswordGenerator _passwordGenerator;
        private readonly APIConnectorWeb.Interfaces.IPasswordChecker _passwordChecker;
        private readonly IUserLockoutManager _userLockoutManager;
        private readonly ILogger _logger;
        /// <summary>
        /// Orders by Name with an ordinal comparison, so sorting is case-sensitive and
        /// culture-independent: "Bob" sorts before "alice", because 'B' is 66 and 'a' is 97.
        /// </summary>
        private readonly FormsUserComparer _formsUserComparer = new FormsUserComparer();

        /// <summary>
        /// Monitor locks are re-entrant on one thread, which lets SaveUser and Delete call
        /// GetUserFromGuid and ValidateAndSave while they already hold this lock.
        /// </summary>
        private readonly object _lockObject = new object();
        private List<FormsUser> _users;


        public FormsAuthUserManager(IFormsUserService formsUserService, APIConnectorWeb.Interfaces.IPasswordChecker passwordChecker, IUserLockoutManager userLockoutManager, RandomNumberGenerator randomNumberGenerator, ILogger logger)
        {
            _formsUserService = formsUserService;
            // The generator is built here from the supplied random source, and Cleanup passes
            // through to it.
            _passwordGenerator = new PasswordGenerator(randomNumberGenerator);
            _passwordChecker = passwordChecker;
            _userLockoutManager = userLockoutManager;
            _logger = logger;

            // Upon any changes to the users file force a reload.
            formsUserService.Reload += OnReload;
        }

        /// <summary>
        /// Not locked; load and validation errors propagate to the caller, unlike OnReload, which
        /// logs them.
        /// </summary>
        public void InitialLoad()
        {
            LoadValidateAndSort();
            _logger.Info(this,$"Loaded users successfully - there are {_users.Count} users.");

            _userLockoutManager.ClearFailedLogons(_users.Select(u => u.Username));
            _logger.Info(this, "Cleared failed logons successfully.");

            FireLoadedEvent();
        }

        /// <summary>
        /// Exceptions are logged and not rethrown. LoadValidateAndSort replaces _users only after
        /// validation passes, so a failed reload leaves the previous list in place and does not
        /// raise Refresh.
        /// </summary>
        private void OnReload(object sender, EventArgs e)
        {
            lock (_lockObject)
            {
                try
                {
                    LoadValidateAndSort();
                    _logger.Info(this,$"Reloaded users successfully - there are now {_users.Count} users.");
                    FireLoadedEvent();
                }
                catch (Exception ex)
                {
                     _logger.Error(this,ex, "Failed to reload users.");
                }
            }
        }

        private void FireLoadedEvent()
        {
            Refresh?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Returns null when no user matches; SingleOrDefault throws if more than one user has the
        /// same Guid.
        /// </summary>
        public IUser GetUserFromGuid(string guid)
        {
            lock (_lockObject)
            {
                return _users.SingleOrDefault(u => u.Guid == guid);
            }
        }

        /// <summary>
        /// Case-insensitive under the invariant culture, so "Alice" and "alice" find the same user;
        /// more than one match makes SingleOrDefault throw.
        /// </summary>
        public IUser GetUserFromName(string name)
        {
            lock (_lockObject)
            {
                return _users.SingleOrDefault(u => u.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            }
        }

        public IUser GetUserFromToken(string token)
        {
            lock (_lockObject)
            {
                return _users.SingleOrDefault(u => u.AccessToken.ConstantTimeEquals(token));
            }
        }

        /// <summary>
        /// Returns a ReadOnlyCollection view of the current list rather than a copy; after a reload
        /// replaces _users, the view still shows the list it was taken from.
        /// </summary>
        public IEnumerable<FormsUser> GetUsers()
        {
            lock (_lockObject)
            {
                return _users.AsReadOnly();
            }
        }

        /// <summary>
        /// The new user is not added to _users until SaveUser; CanShowPassword is false only when
        /// passwords are stored as hashes.
        /// </summary>
        public FormsUser CreateUser()
        {
            return new FormsUser()
            {
                Guid = Guid.NewGuid().ToString(),
                CanShowPassword = !_passwordChecker.IsHashBased,
                RequiresPassword = true
            };
        }

        public string GeneratePassword()
        {
            return _passwordGenerator.GeneratePassword();
        }

        public string GenerateToken()
        {
            return _passwordGenerator.GenerateToken();
        }

        /// <summary>
        /// Upserts by Guid: an unknown Guid adds a new entry, and a known one is overwritten field
        /// by field. ExpiresAsString is not copied, so a new entry never expires (Expires is
        /// DateTime.MaxValue) and an existing entry keeps its own expiry.
        /// </summary>
        public void SaveUser(FormsUser user)
        {
            lock (_lockObject)
            {
                var existingUser = (FormsUser)GetUserFromGuid(user.Guid);
                if (existingUser == null)
                {
                    existingUser = new FormsUser() { Guid = user.Guid };
                    _users.Add(existingUser);
                }

                existingUser.Username = user.Name;

                // If it's a hash based manager always save a hash.
                if (_passwordChecker.IsHashBased)
                {
                    // A null Password leaves the stored hash as it is, so an edit that leaves the
                    // password unset keeps the old one; any non-null value is hashed.
                    if (user.Password != null)
                    {
                        existingUser.PasswordHash = _passwordChecker.CreateHash(user.Password);
                    }

                    existingUser.Password = null;
                }
                else
                {
                    // Plain-text mode copies the password as given, including null, and drops any
                    // stored hash.
                    existingUser.Password = user.Password;
                    existingUser.PasswordHash = null;
                }

                existingUser.UserAccessToken = user.AccessToken;
                existingUser.RolesAsString = user.RolesAsString;

                // Don't allow changes that would deadlock or cripple the system.
                ValidateAndSave();
            }
        }

        /// <summary>
        /// An unknown Guid throws QwcException before anything changes.
        /// </summary>
        public void Delete(string guid)
        {
            lock (_lockObject)
            {
                var user = (FormsUser)GetUserFromGuid(guid);
                if (user == null)
                {
                    throw new QwcException($"User '{guid}' not found.");
                }

                _users.Remove(user);
                ValidateAndSave();
            }
        }

        /// <summary>
        /// Runs under the lock held by SaveUser or Delete after they change _users. In hash mode
        /// every plain Password is cleared before validation. On success the list is saved,
        /// reloaded so _users is rebuilt from what the service returns, and Refresh fires.
        /// </summary>
        private void ValidateAndSave()
        {
            lock (_lockObject)
            {
                if (_passwordChecker.IsHashBased)
                {
                    _users.ForEach(u => u.Password = null);
                }

                // If validation throws, the in-memory list has already been changed but the file
                // has not. The list is then reloaded from the file before rethrowing.
                try
                {
                    FormsAuthUserValidator.ThrowExceptionIfNotValid(_users, _passwordChecker.IsHashBased);
                }
                catch
                {
                    LoadValidateAndSort();
                    throw;
                }
                // Saving comes before the reload, so the reload validates and sorts whatever the
                // service actually stored.
                _formsUserService.Save(_users);
                LoadValidateAndSort();
                _logger.Info(this,$"Saved users successfully - there are now {_users.Count} users.");
                FireLoadedEvent();
            }
        }

        /// <summary>
        /// Runs without taking the lock itself. Callers hold the lock when swapping _users.
        /// </summary>
        private void LoadValidateAndSort()
        {
            // Builds a new list instead of editing _users, so if Load or validation throws, the
            // current list is left untouched.
            var loadedUsers = new List<FormsUser>(_formsUserService.Load());
            FormsAuthUserValidator.ThrowExceptionIfNotValid(loadedUsers, _passwordChecker.IsHashBased);
            // Sorting happens before the swap, so a reader holding the lock never sees an unsorted
            // list.
            loadedUsers.Sort(_formsUserComparer);
            _users = loadedUsers;

            // CanShowPassword and RequiresPassword are not serialized, so they are recomputed on
            // every load. Hash mode also drops any plain Password read from the store.
            if (_passwordChecker.IsHashBased)
            {
                _users.ForEach(u =>
                                   {
                                       u.CanShowPassword = false;
                                       u.RequiresPassword = false;
                                       u.Password = null;
                                   });
            }
            else
            {
                _users.ForEach(u =>
                                   {
                                       u.CanShowPassword = true;
                                       u.RequiresPassword = true;
                                   });
            }
        }

        /// <summary>
        /// Order of checks: a name that is locked out returns LockedOut without testing the
        /// password. A correct password clears failures and returns Success, or Failed if Expires
        /// has passed. A wrong password for a known name records a failure and returns LockedOut if
        /// that failure reaches the limit, otherwise Failed. An unknown name returns Failed and
        /// records nothing.
        /// </summary>
        public ILogonResult Logon(string username, string password)
        {
            lock (_lockObject)
            {
                if (_userLockoutManager.IsLockedOut(username))
                {
                    // Say nothing.
                    return new LogonResult(eLogonResultType.LockedOut);
                }

                var user = (FormsUser)GetUserFromName(username);
                if (user != null && _passwordChecker.Logon(user, password))
                {
                    // Try and clear the failed logon count for this user.
                    _userLockoutManager.ClearFailedLogons(username);

                    // Expires parses to midnight at the start of the stored day, so the user is
                    // already rejected for the whole of that day.
                    if (DateTime.Now < user.Expires)
                    {
                        return new LogonResult(eLogonResultType.Success, user);
                    }

                    return new LogonResult(eLogonResultType.Failed);
                }

                // Only recognised names are counted, so attempts with unknown names never add
                // entries to the lockout manager.
                if (IsValidUserName(username))
                {
                    // Failed to logon AND it's a name we recognise - add to the failed list.
                    _userLockoutManager.AddFailedLogon(username);
                    if (_userLockoutManager.IsLockedOut(username))
                    {
                        // Exceeded max so say so.
                        return new LogonResult(eLogonResultType.LockedOut);
                    }
                }

                return new LogonResult(eLogonResultType.Failed);
            }
        }

        private bool IsValidUserName(string username)
        {
            return GetUserFromName(username) != null;
        }

        /// <summary>
        /// Both lockout settings are read straight from the lockout manager.
        /// </summary>
        public int MaxFailedLogonCount
        {
            get { return _userLockoutManager.MaxFailedLogonCount; }
        }

        public int LockoutDelayMinutes
        {
            get { return _userLockoutManager.LockoutDelayMinutes; }
        }

        public event RefreshEventHandler Refresh;

        public void Cleanup()
        {
            _passwordGenerator.Cleanup();
            _userLockoutManager.Cleanup();
        }
    }
}
