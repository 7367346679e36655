/*
 * Creates and checks PBKDF2-SHA1 password hashes for forms users. CreateHash draws a fresh salt on
 * each call and stores the iteration count beside it. Logon reads the count, the salt and the hash
 * length back from the stored string, so it still verifies hashes made with other settings.
 */
using System;
using System.Security.Cryptography;
using APIConnectorInterfaces.Helpers;
using APIConnectorWeb.Interfaces;

namespace APIConnectorWeb.Nancy.Users
{
    /// <summary>
    /// PasswordHash holds "iterations:salt:hash" (salt and hash in base 64) of PBKDF2 with SHA-1.
    /// </summary>
    public class SaltedPBKDF2SHA1PasswordChecker : IPasswordChecker
    {
        private const int SALT_BYTES = 24;
        private const int HASH_BYTES = 24;
        private const int ITERATIONS = 10000;

        private readonly RandomNumberGenerator _randomNumberGenerator;

        public SaltedPBKDF2SHA1PasswordChecker(RandomNumberGenerator randomNumberGenerator)
        {
            _randomNumberGenerator = randomNumberGenerator;
        }

        public bool IsHashBased { get { return true; } }

        public string CreateHash(string password)
        {
            var salt = new byte[SALT_BYTES];
            // Locks on the generator itself, as PasswordGenerator does, so classes sharing one
            // instance take turns.
            lock (_randomNumberGenerator)
                _randomNumberGenerator.GetBytes(salt);
            return ITERATIONS + ":" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Pbkdf2(password, salt, ITERATIONS, HASH_BYTES));
        }

        public bool Logon(FormsUser user, string password)
        {
            if (user == null || password == null || string.IsNullOrEmpty(user.PasswordHash))
                return false;
            var parts = user.PasswordHash.Split(':');
            // Malformed values fail instead of throwing: "abc" has one part, and "0:x:y" has a
            // count below 1.
            if (parts.Length != 3 || !int.TryParse(parts[0], out var iterations) || iterations < 1)
                return false;
            try
            {
                var hash = Convert.FromBase64String(parts[2]);
                // The derived length follows the stored hash, so a 32-byte stored hash is compared
                // with 32 derived bytes.
                var test = Pbkdf2(password, Convert.FromBase64String(parts[1]), iterations, hash.Length);
                return StringHelpers.ConstantTimeEquals(Convert.ToBase64String(hash), Convert.ToBase64String(test));
            }
            catch (FormatException)
            {
                // Invalid base 64 in the salt or the hash counts as a failed logon.
                return false;
            }
        }

        private static byte[] Pbkdf2(string password, byte[] salt, int iterations, int outputBytes)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations))
                return pbkdf2.GetBytes(outputBytes);
        }
    }
}
