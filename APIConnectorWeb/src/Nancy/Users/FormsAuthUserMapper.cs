/*
 * Turns a Forms-authentication user GUID into a Nancy identity by looking the user up through the
 * user manager behind a cached lookup function. The constructor subscribes to the manager's
 * Refresh event and builds the first cache, and each refresh swaps in a newly built lookup. One
 * lock guards both the swap and each lookup, so the two never overlap.
 */
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.MiscHelpers;
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Security;
using System;

namespace APIConnectorWeb.Nancy.Users
{
    public sealed class FormsAuthUserMapper : IUserMapper
    {
        private readonly IUserManager _userManager;
        private readonly ILogger _logger;

        private Func<Guid, NancyUser> _getUser;
        private readonly object _lockObject = new object();

        public FormsAuthUserMapper(IUserManager userManager, ILogger logger)
        {
            _userManager = userManager;
            _userManager.Refresh += OnRefreshed;

            _logger = logger;

            InitialiseCache();
        }

        private void OnRefreshed(object sender, EventArgs e)
        {
            InitialiseCache();
            _logger.Info(this, "Refreshed cache successfully.");
        }


        private void InitialiseCache()
        {
            _logger.Trace(this, "Initialising cache.");
            lock (_lockObject)
            {
                _getUser = WebEditionHelpers.CreateSimpleCacheVersion((Guid guid) =>
                    {
                        IUser matchingUser = _userManager.GetUserFromGuid(guid.ToString());
                        if (matchingUser != null)
                        {
                            // Expires is copied onto the identity so expiry can be checked on
                            // every request without a fresh lookup.
                            return new NancyUser
                            {
                                UserName = matchingUser.Name,
                                Claims = matchingUser.RolesAsArray(),
                                AccessToken = matchingUser.AccessToken,
                                Expires = matchingUser.Expires
                            };
                        }
                        // Unknown GUIDs give null, which GetUserFromIdentifier passes on as no
                        // signed-in user.
                        return null;
                    }
                    );
            }
        }

        public IUserIdentity GetUserFromIdentifier(Guid identifier, NancyContext context)
        {
            lock (_lockObject)
            {
                var user = _getUser(identifier);
                // Checked on every call because a cached user can outlive its expiry. The test
                // uses local time and is strict, so Expires 10:00 checked at 10:00 returns null.
                if (user != null && DateTime.Now < user.Expires)
                {
                    return user;
                }
                return null;
            }


        }
    }
}
