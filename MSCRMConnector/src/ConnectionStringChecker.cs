/*
 * Validates a CRM connection string and throws APIConnectorInvalidParameterException at the first
 * problem it finds. The string is split on semicolons into trimmed key=value components, which are
 * checked in a fixed order. Every key must be on a whitelist, and each group of alias keys may
 * appear at most once. The URL value must pass scheme and localhost rules set by the two
 * constructor flags, and any authentication type must be an allowed value. Keys and values are
 * compared without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;

namespace MSCRMConnector
{
	public class ConnectionStringChecker
	{
		private static readonly string _RequireNewInstanceKey = "RequireNewInstance";
		/// <summary>
		/// Each list holds aliases for one setting, and the duplicate check treats the whole list
		/// as that one setting.
		/// </summary>
		private static readonly List<string> _AuthTypeKeys = new List<string> { "AuthenticationType", "AuthType" };
		private static readonly List<string> _UrlKeys = new List<string> { "ServiceUri", "Service Uri", "Url", "Server" };
		private static readonly List<string> _UserNameKeys = new List<string> { "UserName", "User Name", "UserId", "User Id" };
		private static readonly string _PasswordKey = "Password";
		private static readonly string _DomainKey = "Domain";
		private static readonly List<string> _whitelistedKeys = new List<string>() { _RequireNewInstanceKey, _PasswordKey, _DomainKey };
		private static readonly List<string> _whitelistedAuthTypes = new List<string> { "Office365", "AD", "IFD" };

		/// <summary>
		/// Builds the full whitelist from the single keys plus every alias group, so adding an
		/// alias to a group also allows it as a key.
		/// </summary>
		static ConnectionStringChecker()
		{
			_whitelistedKeys.AddRange(_AuthTypeKeys);
			_whitelistedKeys.AddRange(_UrlKeys);
			_whitelistedKeys.AddRange(_UserNameKeys);
		}

		private readonly bool _isRunningIntegratedInSense;
		private readonly bool _externalConfigBlocksLocalhost;

		public ConnectionStringChecker(bool isRunningIntegratedInSense, bool externalConfigBlocksLocalhost)
		{
			_isRunningIntegratedInSense = isRunningIntegratedInSense;
			_externalConfigBlocksLocalhost = externalConfigBlocksLocalhost;
		}

		public void CheckConnectionString(string connectionString)
		{
			// A null or empty string passes without any checks.
			if (string.IsNullOrEmpty(connectionString))
				return;

			var components = connectionString.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());
			foreach (var component in components)
			{
				// Components without '=' are skipped here, and a component that starts with '='
				// gives an empty key and is skipped too.
				if (component.Contains("="))
				{
					var key = component.Substring(0, component.IndexOf("="));
					if (!string.IsNullOrEmpty(key))
					{
						key = key.Trim();
						if (!IsWhitelisted(key))
							throw new APIConnectorInvalidParameterException("The connection string cannot contain '" + key + "'", MSCRMConnector.ConnectionStringKey, this);
					}
				}
			}

			// Duplicates are checked only after the whitelist pass, so an unknown key is reported
			// before a repeated one.
			CheckForDuplicates(components, _RequireNewInstanceKey);
			CheckForDuplicates(components, _AuthTypeKeys.ToArray());
			CheckForDuplicates(components, _UrlKeys.ToArray());
			CheckForDuplicates(components, _UserNameKeys.ToArray());
			CheckForDuplicates(components, _PasswordKey);
			CheckForDuplicates(components, _DomainKey);

			var url = GetConnectionStringValue(components, _UrlKeys.ToArray());
			if (!string.IsNullOrEmpty(url))
			{
				url = url.Trim();
				var name = "connection string url";
				// Inside Sense only https passes; otherwise http also passes. Localhost is
				// rejected when either flag is set.
				if (_isRunningIntegratedInSense)
				{
					if (!Validation.IsHttps(url))
						throw new APIConnectorInvalidParameterException("The " + name + " must be https", name, this);
				}
				else
				{
					if (!Validation.IsHttpOrHttps(url))
						throw new APIConnectorInvalidParameterException("The " + name + " must be http or https", name, this);
				}
				if (_isRunningIntegratedInSense || _externalConfigBlocksLocalhost)
					Validation.ValidateUrlIsNotLocalhost(name, url);
			}

			var authType = GetConnectionStringValue(components, _AuthTypeKeys.ToArray());
			if (!string.IsNullOrEmpty(authType))
			{
				if (!IsWhitelistedAuthType(authType))
					throw new APIConnectorInvalidParameterException("The authentication type '" + authType + "' is not supported", MSCRMConnector.ConnectionStringKey, this);
			}
		}

		private bool IsWhitelisted(string key)
		{
			return _whitelistedKeys.Any(wlk => wlk.ToLowerInvariant() == key.ToLowerInvariant());
		}

		private void CheckForDuplicates(IEnumerable<string> components, string singleKey) => CheckForDuplicates(components, new[] { singleKey });

		private void CheckForDuplicates(IEnumerable<string> components, string[] keys)
		{
			if (ThereAreDuplicates(components, keys))
				throw new APIConnectorInvalidParameterException("The connection string should only contain one of: " + string.Join(", ", keys), MSCRMConnector.ConnectionStringKey, this);
		}

		/// <summary>
		/// Sums, across the whole group, the components whose text starts with any of the keys,
		/// ignoring case. For example, "Url=a;Server=b" gives 1+1=2, which counts as a duplicate.
		/// </summary>
		private bool ThereAreDuplicates(IEnumerable<string> components, params string[] keys)
		{
			var count = 0;
			foreach (var key in keys)
			{
				var keyCount = components.Count(c => c.ToLowerInvariant().StartsWith(key.ToLowerInvariant()));
				count += keyCount;
			}
			return count > 1;
		}

		private string GetConnectionStringValue(IEnumerable<string> components, params string[] keys)
		{
			foreach (var key in keys)
			{
				var component = components.SingleOrDefault(c => c.ToLowerInvariant().StartsWith(key.ToLowerInvariant()));
				if (!string.IsNullOrEmpty(component))
				{
					if (component.Contains("="))
					{
						var output = component.Substring(component.IndexOf("=") + 1);
						if (!string.IsNullOrEmpty(output))
							output = output.Trim();
						return output;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Accepts only Office365, AD or IFD, ignoring case.
		/// </summary>
		private bool IsWhitelistedAuthType(string authType)
		{
			return _whitelistedAuthTypes.Any(wat => wat.ToLowerInvariant() == authType.ToLowerInvariant());
		}
	}
}
