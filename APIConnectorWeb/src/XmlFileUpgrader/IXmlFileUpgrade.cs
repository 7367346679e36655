namespace APIConnectorWeb.XmlFileUpgrader
{
	/// <summary>
	/// A single XmlFileUpgrade just changes the structure of an xml file.
	/// </summary>
	public interface IXmlFileUpgrade
	{
		string Name { get; }

		/// <summary>
		/// Versions must be unique and ascending across an upgrade list.
		/// </summary>
		int Version { get; }

		/// <summary>
		/// Indicates if this upgrade should be applied to the specified version.
		/// </summary>
		/// <param name="currentVersion">the current version (pre-upgrade).</param>
		bool IsApplicable(int currentVersion);

		/// <summary>
		/// Applies the xml changes defined in the upgrade.
		/// </summary>
		/// <param name="path">Path of the file to apply upgrade to.</param>
		/// <param name="currentVersion">Current version (pre-upgrade).</param>
		/// <returns>Resulting version after the upgrade is applied.</returns>
		int Apply(string path, int currentVersion);
	}
}
