using System;
using System.Security.Cryptography;
using System.Text;

namespace APIConnectorInterfaces.Helpers
{
    /// <summary>
    /// Hashes, nonces and the shared cryptographic random number generator.
    /// </summary>
    public class Security
    {
        protected Security()
        {
        }

        private const string NonceChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        private static readonly object RngLock = new object();
        private static RandomNumberGenerator _rng;

        /// <summary>
        /// The process-wide cryptographic generator; created on first use, disposed by Cleanup.
        /// </summary>
        public static RandomNumberGenerator RandomNumberGenerator
        {
            get
            {
                lock (RngLock)
                    return _rng ?? (_rng = RandomNumberGenerator.Create());
            }
        }

        /// <summary>
        /// Disposes the shared generator at shutdown; a later use creates a new one.
        /// </summary>
        public static void Cleanup()
        {
            lock (RngLock)
            {
                _rng?.Dispose();
                _rng = null;
            }
        }

        /// <summary>
        /// Lower-case hex SHA-256 of the UTF-8 text (null is hashed as ""); the same text always
        /// gives the same hash.
        /// </summary>
        public static string Hash(string text)
        {
            return GetSha256Hash(Encoding.UTF8.GetBytes(text ?? ""));
        }

        /// <summary>
        /// Random letters and digits of the given length, from the cryptographic generator.
        /// </summary>
        public static string GenerateNonce(int length)
        {
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length));
            var result = new StringBuilder(length);
            var buffer = new byte[64];
            // 248 is the largest multiple of 62 below 256, so every character is equally likely.
            const int limit = 256 - 256 % 62;
            while (result.Length < length)
            {
                lock (RngLock)
                    RandomNumberGenerator.GetBytes(buffer);
                foreach (var b in buffer)
                {
                    if (b >= limit)
                        continue;
                    result.Append(NonceChars[b % NonceChars.Length]);
                    if (result.Length == length)
                        break;
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Lower-case hex SHA-256, as in an x-amz-content-sha256 header.
        /// </summary>
        public static string GetSha256Hash(byte[] data)
        {
            using (var sha = SHA256.Create())
                return Util.ToHex(sha.ComputeHash(data ?? new byte[0]));
        }

        /// <summary>
        /// Base64 MD5, as in a Content-MD5 header.
        /// </summary>
        public static string GetMd5Hash(byte[] data)
        {
            using (var md5 = MD5.Create())
                return Convert.ToBase64String(md5.ComputeHash(data ?? new byte[0]));
        }
    }
}
