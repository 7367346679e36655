/*
 * As file version 7, removes the first BackDoorEnabled element from its parent; the element must
 * exist in the file.
 */
using System.Xml;

namespace APIConnectorWeb.XmlFileUpgrader.Structural
{
	/// <summary>
	/// Removes the BackDoorEnabled node.
	/// </summary>
	public class RemoveBackDoorEnabled : XmlFileUpgradeBase
	{
		public override int Version
		{
			get { return 7; }
		}


		protected override void Apply(XmlDocument doc)
		{
			var refNode = doc.SelectSingleNode("//BackDoorEnabled");
			refNode.ParentNode.RemoveChild(refNode);
		}
	}
}
