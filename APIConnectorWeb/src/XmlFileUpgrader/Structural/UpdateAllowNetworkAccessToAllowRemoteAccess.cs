/*
 * As file version 8, renames the first AllowNetworkAccess element to AllowRemoteAccess, keeping
 * its text. Attributes and child elements are not copied, only InnerText.
 */
using System.Xml;

namespace APIConnectorWeb.XmlFileUpgrader.Structural
{
	/// <summary>
	/// Renames the node AllowNetworkAccess to AllowRemoteAccess.
	/// </summary>
	public class UpdateAllowNetworkAccessToAllowRemoteAccess : XmlFileUpgradeBase
	{
		public override int Version
		{
			get { return 8; }
		}


		protected override void Apply(XmlDocument doc)
		{
			var oldNode = doc.SelectSingleNode("//AllowNetworkAccess");
			var value = oldNode.InnerText;

			var newNode = doc.CreateElement("AllowRemoteAccess");
			newNode.InnerText = value;

			// The new element is inserted before the old one is removed, so it keeps the original
			// position among its siblings.
			oldNode.ParentNode.InsertBefore(newNode, oldNode);
			oldNode.ParentNode.RemoveChild(oldNode);
		}
	}
}
