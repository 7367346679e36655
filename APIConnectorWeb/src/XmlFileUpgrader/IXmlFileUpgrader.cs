using System.Collections.Generic;

namespace APIConnectorWeb.XmlFileUpgrader
{
	/// <summary>
	/// Upgrades a single xml file, consisting of multiple XmlFileUpgrades when necessary.
	/// </summary>
	public interface IXmlFileUpgrader
	{
		/// <summary>
		/// Applies each upgrade newer than the file's version, in list order.
		/// </summary>
		void Upgrade(string path);
		
		IList<string> GetUpgradeDetails();
	}
}
