using System.Linq;
using System.Xml;
using APIConnectorInterfaces.Exceptions;

namespace SurveyMonkeyConnector.Helpers
{
    /// <summary>
    /// Reads the XML that the connector converts SurveyMonkey's JSON into.
    /// </summary>
    public static class XmlNodeExtensions
    {
        /// <summary>
        /// The inner text of the node at xpath. A missing node gives null when optional, and is an
        /// error otherwise.
        /// </summary>
        public static string GetString(this XmlNode node, string xpath, bool optional)
        {
            var found = node.SelectSingleNode(xpath);
            if (found == null)
            {
                if (optional)
                    return null;
                throw new APIConnectorException("Expected node '" + xpath + "' not found in the response.");
            }
            return found.InnerText;
        }

        /// <summary>
        /// The node's child elements as "name=value" items joined by commas, e.g. the custom
        /// variables {"a":"1","b":"2"} give "a=1,b=2". A missing node gives an empty string.
        /// </summary>
        public static string GetCsvListOfChildNodes(this XmlNode node)
        {
            if (node == null)
                return "";
            return string.Join(",", node.ChildNodes.OfType<XmlElement>().Select(c => c.Name + "=" + c.InnerText));
        }
    }
}
