/*
 * Turns a Windows user name into a Nancy identity through a lookup function wrapped by
 * CreateSimpleCacheVersion. The function asks the user manager for the user and copies the name,
 * roles, access token and expiry.
 */
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.MiscHelpers;
using APIConnectorWeb.Nancy.Users;
using System;
using global::Nancy.Hosting.Self.DalnebexCustomisations;
using global::Nancy.Security;

namespace APIConnectorWeb.Nancy.Modules
{
	public class WinAuthUserMapper : IEnhancedWinAuthUserMapper
	{
		private readonly Func<string, NancyUser> _getUser;

		public WinAuthUserMapper(IUserManager userManager)
		{
			_getUser = WebEditionHelpers.CreateSimpleCacheVersion<string, NancyUser>((string windowsUserName) => {
				var user = userManager.GetUserFromName(windowsUserName);
				// An unknown Windows name gives a null identity.
				if(user == null)
				{
					return null;
				}

				var u = new NancyUser {
					UserName = user.Name,
					Claims = user.RolesAsArray(),
					AccessToken = user.AccessToken,
					Expires = user.Expires
				};
				return u;
			});
		}

		public IUserIdentity GetUserFromWindowsUsername(string windowsUserName)
		{
			return _getUser(windowsUserName);
		}
	}
}
