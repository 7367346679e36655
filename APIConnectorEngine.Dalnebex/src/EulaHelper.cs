/*
 * Checks whether a stored EULA acceptance version string is at least the current main or beta
 * version, and returns each EULA's HTML text from resources. Both checks share one parser and
 * differ only in the threshold they pass to it.
 */
using System;
using APIConnectorEngine.Properties;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex
{
	public class EulaHelper
	{
		public static readonly int LatestMainEulaVersion = 2;

		public static readonly int LatestBetaEulaVersion = 1;

		public static bool IsValidMainEula(ILogger logger, string? eulaVersionAsString)
			=> IsValidVersion(logger, eulaVersionAsString, LatestMainEulaVersion);

		public static bool IsValidBetaEula(ILogger logger, string? eulaVersionAsString)
			=> IsValidVersion(logger, eulaVersionAsString, LatestBetaEulaVersion);

		/// <summary>
		/// A null, empty, whitespace-only or non-numeric string returns false. For example, " 3 "
		/// trims to 3, which passes the main check (3 &gt;= 2), while "1" fails it.
		/// </summary>
		private static bool IsValidVersion(ILogger logger, string? eulaVersionAsString, int latestEulaVersion)
		{
			try
			{
				if (!string.IsNullOrEmpty(eulaVersionAsString))
				{
					eulaVersionAsString = eulaVersionAsString.Trim();
					if (int.TryParse(eulaVersionAsString, out var versionAsInt))
						return versionAsInt >= latestEulaVersion;
				}
			}
			catch (Exception ex)
			{
				var msg = $"Could not parse EULA version '{eulaVersionAsString}'";
				logger.Warn(nameof(EulaHelper), ex, msg);
			}

			return false;
		}

		public static string GetEulaAsHtml() => Resources.TorleNor___Addendum_240419;

		public static string GetBetaEulaAsHtml() => Resources.TorleNor_Beta_EULA;
	}
}
