/*
 * Hashes a password's UTF-8 bytes with SHA-512 into Base64 text and validates a password by
 * rehashing it.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using APIConnectorInterfaces.Helpers;
using APIConnectorWeb.Interfaces;

namespace APIConnectorWeb.Nancy.Users
{
    public class SHA512PasswordHash : IPasswordHash
	{
		public string CreateHash(string password)
		{
			byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
			using (SHA512 sha512 = new SHA512Managed())
			{
				return Convert.ToBase64String(sha512.ComputeHash(passwordBytes));
			}
		}

		/// <summary>
		/// Compares the fresh Base64 hash with the stored one through
		/// StringHelpers.ConstantTimeEquals rather than ordinary string equality.
		/// </summary>
		public bool ValidatePassword(string password, string correctHash)
		{
			return StringHelpers.ConstantTimeEquals(CreateHash(password), correctHash);
		}
	}
}
