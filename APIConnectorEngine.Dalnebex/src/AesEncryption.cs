/*
 * Encrypts and decrypts strings with AES under a key built from a "keyId:key" string, and produces
 * and reads text of the form "keyId:base64IV:base64Cipher". The constructor splits the input at
 * its single colon, keeps the id, and hashes the key text with SHA-256 into 32 bytes, so the
 * algorithm runs as AES-256. Encrypt draws a fresh IV on every call and puts the key id in front
 * of the result. Decrypt checks that id, decodes the IV and ciphertext, and reads the plaintext
 * back. A null input gives a null output in both directions.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex
{
	public sealed class AesEncryption : IEncryptor
	{
		private readonly string _keyId;
		private readonly byte[] _keyBytes;

		private static SymmetricAlgorithm Create()
		{
			return new AesCryptoServiceProvider();
		}

		public AesEncryption(string keyIdAndKey)
		{
			if (string.IsNullOrWhiteSpace(keyIdAndKey))
			{
				throw new ArgumentException("keyIdAndKey cannot be empty.");
			}

			// The input needs exactly one colon: "k1:secret" splits into ["k1","secret"], while
			// "k1:a:b" gives three parts and throws. Trim removes only the outer whitespace, so
			// any spaces around the colon stay in the id or the key.
			string[] parts = keyIdAndKey.Trim().Split(new char[] {':'});
			if (parts.Length != 2)
			{
				throw new ArgumentException("keyIdAndKey must have correct number of delimiters.");
			}

			_keyId = parts[0];
			if (string.IsNullOrWhiteSpace(_keyId))
			{
				throw new ArgumentException("key id cannot be empty.");
			}

			string key = parts[1];
			if (string.IsNullOrWhiteSpace(key))
			{
				throw new ArgumentException("key cannot be empty.");
			}

			// Hashing the UTF-8 key text always gives 32 bytes whatever the passphrase length, so
			// any non-blank key becomes a valid AES-256 key.
			using (SHA256 sha = new SHA256CryptoServiceProvider())
			{
				_keyBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
			}
		}

		public string Encrypt(string plainText)
		{
			if (plainText == null)
			{
				return null;
			}

			using (SymmetricAlgorithm crypto = Create())
			{
				byte[] cipherBytes = null;
				// Each call uses a new random IV, so the same plaintext encrypts differently every
				// time. The IV is written into the output because Decrypt needs it.
				crypto.GenerateIV();
				byte[] iv = crypto.IV;
				using (ICryptoTransform encryptor = crypto.CreateEncryptor(_keyBytes, iv))
				{
					using (MemoryStream memoryStream = new MemoryStream())
					{
						using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
						{
							byte[] encryptedContentAsBytes = Encoding.UTF8.GetBytes(plainText);
							cryptoStream.Write(encryptedContentAsBytes, 0, encryptedContentAsBytes.Length);
							// The padded last block is written only by FlushFinalBlock, so
							// memoryStream must be read after it. With the default PKCS7 padding,
							// 5 plaintext bytes become 16 cipher bytes.
							cryptoStream.FlushFinalBlock();
							cipherBytes = memoryStream.ToArray();
							memoryStream.Close();
							cryptoStream.Close();
						}
					}
				}

				crypto.Clear();
				// The key id travels in clear text in front, for example "k1:<iv>:<cipher>", so
				// Decrypt can reject values that were made with another key.
				return _keyId + ":" + Convert.ToBase64String(iv) + ":" + Convert.ToBase64String(cipherBytes);
			}
		}

		public string Decrypt(string cipherText)
		{
			if (cipherText == null)
			{
				return null;
			}

			string[] parts = cipherText.Split(new char[] {':'});
			int ivIndex = 0;
			int cipherIndex = 0;
			byte[] iv = null;
			byte[] cipherBytes = null;

			// Only three-part values are accepted. A blank key id skips the id check, so
			// ":iv:cipher" is still decrypted with this key. Ids are compared after trimming.
			if (parts.Length == 3)
			{
				int keyIndex = 0;
				string keyId = parts[keyIndex];
				if (!string.IsNullOrWhiteSpace(keyId) && keyId.Trim() != _keyId.Trim())
				{
					throw new DalnebexException("The value cannot be decrypted with this key. It was encrypted with key id '" + keyId + "', but this encryptor uses key id '" + _keyId + "'.");
				}
				ivIndex = 1;
				cipherIndex = 2;
			}
			else
			{
				throw new FormatException("Decrypt expects value with correct number of delimiters.");
			}

			iv = Convert.FromBase64String(parts[ivIndex]);
			cipherBytes = Convert.FromBase64String(parts[cipherIndex]);

			using (SymmetricAlgorithm crypto = Create())
			{
				// Padded ciphertext is never shorter than its plaintext, so a buffer of cipher
				// length is enough. The loop adds up partial reads, and byteCount records how many
				// bytes are real plaintext.
				byte[] plainBytes = new byte[cipherBytes.Length];
				int byteCount = 0;
				using (ICryptoTransform decryptor = crypto.CreateDecryptor(_keyBytes, iv))
				{
					using (MemoryStream memoryStream = new MemoryStream(cipherBytes))
					{
						using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
						{
							int read;
							while ((read = cryptoStream.Read(plainBytes, byteCount, plainBytes.Length - byteCount)) > 0)
							{
								byteCount += read;
							}
							memoryStream.Close();
							cryptoStream.Close();
						}
					}
				}
				crypto.Clear();
				// Only the first byteCount bytes are decoded, so the unused tail of the buffer is
				// dropped.
				return Encoding.UTF8.GetString(plainBytes, 0, byteCount);
			}
		}
	}
}
