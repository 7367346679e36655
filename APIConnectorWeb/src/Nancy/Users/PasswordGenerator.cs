using System.Security.Cryptography;
using System.Text;
using APIConnectorWeb.Interfaces;

namespace APIConnectorWeb.Nancy.Users
{
    /// <summary>
    /// Random passwords and load access tokens from the cryptographic generator it is given.
    /// </summary>
    public class PasswordGenerator : IPasswordGenerator
    {
        private const string TOKEN_CHARS = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        private const string PASSWORD_CHARS = TOKEN_CHARS + "!#$%*+-=?@_";
        private const int PASSWORD_LENGTH = 16;
        private const int TOKEN_LENGTH = 32;

        private readonly RandomNumberGenerator _randomNumberGenerator;

        public PasswordGenerator(RandomNumberGenerator randomNumberGenerator)
        {
            _randomNumberGenerator = randomNumberGenerator;
        }

        public string GeneratePassword()
        {
            return Generate(PASSWORD_CHARS, PASSWORD_LENGTH);
        }

        /// <summary>
        /// Letters and digits only, as the users file requires of tokens.
        /// </summary>
        public string GenerateToken()
        {
            return Generate(TOKEN_CHARS, TOKEN_LENGTH);
        }

        /// <summary>
        /// Nothing to release: the generator is shared and Security.Cleanup disposes it.
        /// </summary>
        public void Cleanup()
        {
        }

        private string Generate(string chars, int length)
        {
            // Bytes at or above the largest multiple of chars.Length are skipped, so every
            // character is equally likely.
            int limit = 256 - 256 % chars.Length;
            var result = new StringBuilder(length);
            var buffer = new byte[64];
            while (result.Length < length)
            {
                lock (_randomNumberGenerator)
                    _randomNumberGenerator.GetBytes(buffer);
                foreach (var b in buffer)
                {
                    if (b >= limit)
                        continue;
                    result.Append(chars[b % chars.Length]);
                    if (result.Length == length)
                        break;
                }
            }
            return result.ToString();
        }
    }
}
