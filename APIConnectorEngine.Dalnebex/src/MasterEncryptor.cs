using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex
{
	/// <summary>
	/// The engine's master encryptor: AES (AesEncryption) with a key kept on this machine, never in
	/// the code. The key file is named by the environment variable TORLENOR_MASTER_KEY_FILE, or
	/// else is "master.key" in the program's folder. It holds "keyId:key"; when it does not exist,
	/// the first use writes one with a random key. Losing the file makes the values encrypted
	/// with it (e.g. the proxy password in deploy.config) unreadable.
	/// </summary>
	public static class DalnebexHelpers
	{
		public const string KEY_FILE_SETTING = "TORLENOR_MASTER_KEY_FILE";
		public const string DEFAULT_KEY_FILE = "master.key";

		private static readonly IEncryptor _masterEncryptor = new LazyEncryptor();

		/// <summary>
		/// The key is read (or created) at the first Encrypt or Decrypt, not here.
		/// </summary>
		public static IEncryptor GetMasterEncryptor() => _masterEncryptor;

		private static string KeyFilePath()
		{
			var configured = Environment.GetEnvironmentVariable(KEY_FILE_SETTING);
			return string.IsNullOrWhiteSpace(configured)
				? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DEFAULT_KEY_FILE)
				: configured.Trim();
		}

		private static AesEncryption LoadOrCreate()
		{
			var path = KeyFilePath();
			if (!File.Exists(path))
			{
				var keyIdAndKey = "m" + RandomHex(4) + ":" + Convert.ToBase64String(RandomBytes(32));
				try
				{
					// CreateNew: if another process wrote the file meanwhile, its key is used below.
					using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
					using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
						writer.Write(keyIdAndKey);
				}
				catch (IOException) when (File.Exists(path))
				{
				}
			}
			return new AesEncryption(File.ReadAllText(path, Encoding.UTF8));
		}

		private static byte[] RandomBytes(int count)
		{
			var bytes = new byte[count];
			using (var rng = RandomNumberGenerator.Create())
				rng.GetBytes(bytes);
			return bytes;
		}

		private static string RandomHex(int byteCount) => BitConverter.ToString(RandomBytes(byteCount)).Replace("-", "").ToLowerInvariant();

		private sealed class LazyEncryptor : IEncryptor
		{
			private readonly Lazy<AesEncryption> _aes = new Lazy<AesEncryption>(LoadOrCreate);

			public string Encrypt(string plainText) => _aes.Value.Encrypt(plainText);

			public string Decrypt(string cipherText) => _aes.Value.Decrypt(cipherText);
		}
	}

	/// <summary>
	/// The host's name for the master encryptor; the same one as DalnebexHelpers.GetMasterEncryptor.
	/// </summary>
	public static class QwcHelpers
	{
		public static IEncryptor GetMasterEncryptor() => DalnebexHelpers.GetMasterEncryptor();

		public static string MasterEncrypt(string plainText) => GetMasterEncryptor().Encrypt(plainText);

		/// <summary>
		/// Also an extension: value.MasterDecrypt().
		/// </summary>
		public static string MasterDecrypt(this string cipherText) => GetMasterEncryptor().Decrypt(cipherText);
	}
}
