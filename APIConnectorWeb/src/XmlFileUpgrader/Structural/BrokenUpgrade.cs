/*
 * As file version 3, finds the first NonExistentNode element and removes it from its parent; if
 * none is found, the call throws.
 */
using System;
using System.Xml;

namespace APIConnectorWeb.XmlFileUpgrader.Structural
{
	public class BrokenUpgrade : XmlFileUpgradeBase
	{
		public override int Version
		{
			get { return 3; }
		}
		

		protected override void Apply(XmlDocument doc)
		{
			var missingNode = doc.SelectSingleNode("//NonExistentNode");
			missingNode.ParentNode.RemoveChild(missingNode);
		}
	}
}
