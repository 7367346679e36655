using System;
using System.Collections.Generic;
using APIConnectorInterfaces.Helpers;
using APIConnectorWeb.XmlFileUpgrader.Semantic;
using APIConnectorWeb.XmlFileUpgrader.Structural;


namespace APIConnectorWeb.XmlFileUpgrader
{
	/// <summary>
	/// A list of the V3+ upgrades, in the order that they should be applied.
	/// </summary>
	public static class DeployConfigUpgrades
	{
		/// <summary>
		/// Order matters: the upgrader applies these in list order, skips those the file already has
		/// and rejects any whose version is below one it has applied, so versions must ascend.
		/// </summary>
		private static readonly List<IXmlFileUpgrade> _upgrades = new List<IXmlFileUpgrade>
		{
			new AddLoggingLevel(),
			new UpdateLoggingLevel()
		};

		public static IEnumerable<IXmlFileUpgrade> Upgrades
		{
			get { return _upgrades.AsReadOnly(); }
		}


		/// <summary>
		/// Runs the check once, on first use of the class, before any caller can read Upgrades.
		/// </summary>
		static DeployConfigUpgrades()
		{
			ValidateUpgrades(Upgrades);
		}


		/// <summary>
		/// Only reads each Version; a getter that throws surfaces here as a type initialization
		/// failure.
		/// </summary>
		private static void ValidateUpgrades(IEnumerable<IXmlFileUpgrade> upgrades)
		{
			foreach (var upgrade in upgrades)
			{
				var version = upgrade.Version;
			}
		}
	}
}
