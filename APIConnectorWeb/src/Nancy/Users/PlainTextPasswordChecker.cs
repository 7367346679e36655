/*
 * Checks a forms user's password by direct comparison with the stored plain text, so both the
 * stored value and CreateHash's output are the password itself.
 */
using APIConnectorInterfaces.Helpers;
using APIConnectorWeb.Interfaces;

namespace APIConnectorWeb.Nancy.Users
{
    /// <summary>
    /// Compares against the plain Password of the users file.
    /// </summary>
    public class PlainTextPasswordChecker : IPasswordChecker
    {
        public bool IsHashBased { get { return false; } }

        public string CreateHash(string password)
        {
            return password;
        }

        public bool Logon(FormsUser user, string password)
        {
            // A user with no stored password never logs on, not even with an empty password.
            return user != null && password != null && !string.IsNullOrEmpty(user.Password) &&
                   StringHelpers.ConstantTimeEquals(user.Password, password);
        }
    }
}
