/*
 * Brings an XML file up to date by running a list of upgrades in list order against the version
 * stored in its FileVersion element. Upgrade reads that version, applies each upgrade whose
 * version is higher than the current one and records a "vOld -> vNew\tName" line for each. Each
 * upgrade writes the file itself, so when one fails, earlier upgrades stay in the file and the
 * exception propagates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using APIConnectorInterfaces.Helpers;

namespace APIConnectorWeb.XmlFileUpgrader
{
	/// <summary>
	/// Applies a set of XmlFileUpgrades to an xml file.
	/// </summary>
	public class XmlFileUpgrader : IXmlFileUpgrader
	{
		private readonly IEnumerable<IXmlFileUpgrade> _upgrades;
		private readonly List<string> _upgradeDetails = new List<string>();
		
		
		public XmlFileUpgrader(IEnumerable<IXmlFileUpgrade> upgrades)
		{
			// The list is copied, so changes the caller makes to its collection later have no
			// effect here.
			_upgrades = new List<IXmlFileUpgrade>(upgrades);
		}


		public static int GetCurrentFileVersion(string deployFilePath)
		{
			var xmlText = File.ReadAllText(deployFilePath);
			var currentVer = 0;

			var doc = Xml.CreateSafeXmlDocument();
			doc.LoadXml(xmlText);

			var versionNode = doc.SelectSingleNode("//FileVersion");

			if (versionNode != null && !String.IsNullOrWhiteSpace(versionNode.InnerText))
			{
				// A missing, blank or non-numeric FileVersion gives 0, so every upgrade with a
				// positive version applies.
				Int32.TryParse(versionNode.InnerText, out currentVer);
			}

			return currentVer;
		}


		public int GetLatestUpgradeVersion()
		{
			// An empty list gives 0 instead of letting Max throw.
			if (_upgrades.Any() == false)
			{
				return 0;
			}

			return _upgrades.Max(u => u.Version);
		}


		public void Upgrade(string deployFilePath)
		{
			_upgradeDetails.Clear();
			
			var fileVer = GetCurrentFileVersion(deployFilePath);
			var currentVer = fileVer;

			foreach (var upgrade in _upgrades)
			{
				// Equal versions pass this check and are then skipped by IsApplicable; upgrades the
				// file already has are skipped, and only one older than an applied upgrade is rejected.
				if (currentVer > upgrade.Version && upgrade.Version > fileVer)
				{
					// For example, with a file at version 0 and the list [9, 7], version 9 applies
					// first, and then 7 is rejected because 9 > 7 and 7 > 0.
					throw new XmlFileUpgradeException(String.Format(
						"Upgrade '{0}' is out of sequence (upgrade version={1}, current file version={2})",
						upgrade.Name, upgrade.Version, currentVer));
				}

				if (upgrade.IsApplicable(currentVer))
				{
					// The text is built before Apply because currentVer changes after it; with the
					// file at 0, upgrade 9 gives "v0 -> v9\tAddLoggingLevel".
					var txt = String.Format("v{0} -> v{1}\t{2}", currentVer, upgrade.Version, upgrade.Name);

					currentVer = upgrade.Apply(deployFilePath, currentVer);

					// Recorded only after Apply returns, so an upgrade that throws is not listed.
					_upgradeDetails.Add(txt);
				}
			}
		}


		public IList<string> GetUpgradeDetails()
		{
			// This is a read-only view of the live list, not a copy, so the next Upgrade call
			// clears and refills what the caller holds.
			return _upgradeDetails.AsReadOnly();
		}
	}
}
