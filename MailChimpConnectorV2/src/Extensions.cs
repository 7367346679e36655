/*
 * Returns the inner text of a node's first child element with the given name, or null when no such
 * child exists.
 */
namespace MailChimpConnectorV2
{
	using System.Xml;

	internal static class Extensions
	{
		internal static string GetNodeValueSafe(this System.Xml.XmlNode n, string key)
		{
			System.Xml.XmlElement child = n[key];
			return child != null ? child.InnerText : null;
		}
	}
}
