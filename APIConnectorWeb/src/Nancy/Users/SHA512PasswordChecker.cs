/*
 * Checks logons against stored SHA-512 password hashes made by SHA512PasswordHash, and creates
 * hashes for new passwords.
 */
using APIConnectorWeb.Interfaces;

namespace APIConnectorWeb.Nancy.Users
{
    public class SHA512PasswordChecker : IPasswordChecker
	{
		private readonly IPasswordHash _passwordHash = new SHA512PasswordHash();

        public bool IsHashBased { get { return true; } }

        public string CreateHash(string password)
        {
            return _passwordHash.CreateHash(password);
        }

        public bool Logon(FormsUser user, string password)
        {
            // A null user or password fails the logon without any hashing.
            return user != null && password != null &&
                   _passwordHash.ValidatePassword(password, user.PasswordHash);
        }
    }
}
