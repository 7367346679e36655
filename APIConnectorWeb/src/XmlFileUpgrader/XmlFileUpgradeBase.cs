using System;
using System.IO;
using System.Xml;
using APIConnectorInterfaces.Helpers;

namespace APIConnectorWeb.XmlFileUpgrader
{
	/// <summary>
	/// A base class for IXmlFileUpgrade implementations.
	/// </summary>
	public abstract class XmlFileUpgradeBase : IXmlFileUpgrade
	{
		public abstract int Version { get; }


		protected abstract void Apply(XmlDocument doc);
		

		public string Name
		{
			get { return GetType().Name; }
		}


		public bool IsApplicable(int currentVersion)
		{
			return (Version > currentVersion);
		}
		
		
		/// <summary>
		/// Applies xml changes defined in the upgrade.
		/// </summary>
		/// <param name="path">Path of the file to apply upgrade to.</param>
		/// <param name="currentVersion">Current version (pre-upgrade).</param>
		/// <returns>Resulting version after the upgrade is applied.</returns>
		public int Apply(string path, int currentVersion)
		{
			try
			{
				// Open up the XmlDocument.

				var doc = LoadDoc(path);

				// Apply the required changes.

				Apply(doc);

				// Update the version number and save the document.

				SetVersion(doc, Version);
				
				// FileMode.Create truncates the existing file, so a failure during Save can leave
				// it partly written.
				Save(path, doc);
				
				// Return the new version.

				return Version;
			}
			catch (Exception e)
			{
				// Wraps any failure with the upgrade's name so the caller can tell which step
				// stopped the chain.
				throw new XmlFileUpgradeException(String.Format("Upgrade '{0}' failed ({1})",
					GetType().Name, e.Message), e);
			}
		}
		

		private XmlDocument LoadDoc(string path)
		{
			var xmlText = File.ReadAllText(path);

			var doc = Xml.CreateSafeXmlDocument();
			doc.LoadXml(xmlText);
			
			return doc;
		}


		/// <summary>
		/// Creates FileVersion as the first child of Deploy when absent; with no Deploy element the
		/// PrependChild call throws and the upgrade fails.
		/// </summary>
		private void SetVersion(XmlDocument doc, int version)
		{
			// Find the FileVersion node, if it exists.

			var versionNode = doc.SelectSingleNode("//FileVersion");
			
			if (versionNode == null)
			{
				// Create the XmlNode.

				versionNode = doc.CreateElement("FileVersion");
			
				// Insert that XmlNode into the first position in the Document element.

				var deployNode = doc.SelectSingleNode("//Deploy");
				deployNode.PrependChild(versionNode);
			}

			// Set the value of the FileVersion element.

			versionNode.InnerText = version.ToString();
		}


		private void Save(string path, XmlDocument doc)
		{
			using (FileStream fs = File.Open(path, FileMode.Create))
			{
				doc.Save(fs);
			}
		}
	}
}
