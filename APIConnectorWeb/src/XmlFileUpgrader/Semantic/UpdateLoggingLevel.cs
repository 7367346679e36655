/*
 * Sets the text of the first LoggingLevel element to "Info" as file version 10, after
 * AddLoggingLevel at version 9 creates that element.
 */
using System;
using System.Xml;

namespace APIConnectorWeb.XmlFileUpgrader.Semantic
{
	public class UpdateLoggingLevel : XmlFileUpgradeBase
	{
		public override int Version
		{
			get { return 10; }
		}


		protected override void Apply(XmlDocument doc)
		{
			var node = doc.SelectSingleNode("//LoggingLevel");
			node.InnerText = "Info";
		}
	}
}
