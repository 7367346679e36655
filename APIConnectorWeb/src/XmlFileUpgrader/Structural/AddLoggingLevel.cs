/*
 * Inserts an empty LoggingLevel element right after the first AllowConnectorsFileSystemAccess
 * element, as file version 9; that element must exist.
 */
using System.Xml;

namespace APIConnectorWeb.XmlFileUpgrader.Structural
{
	public class AddLoggingLevel : XmlFileUpgradeBase
	{
		public override int Version
		{
			get { return 9; }
		}


		protected override void Apply(XmlDocument doc)
		{
			var refNode = doc.SelectSingleNode("//AllowConnectorsFileSystemAccess");
			var newNode = doc.CreateElement("LoggingLevel");
			refNode.ParentNode.InsertAfter(newNode, refNode);
		}
	}
}
