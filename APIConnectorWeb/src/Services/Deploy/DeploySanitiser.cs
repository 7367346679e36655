/*
 * Produces a copy of the deploy file's XML text with password and passphrase values replaced by a
 * fixed mask, for display or export. The file on disk is not changed. Values that are already
 * empty stay empty.
 */
using System.IO;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;

namespace APIConnectorWeb.Services.Deploy
{
    public static class DeploySanitiser
    {
        private static readonly string _token = "XXXX";

        public static string Sanitise(string deployFilePath)
        {
            var doc = Xml.CreateSafeXmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(File.ReadAllText(deployFilePath));

            Sanitise(doc, "//SMTP/Password");
            Sanitise(doc, "//CryptographyConfiguration/RijndaelEncryptionProvider_Passphrase");
            Sanitise(doc, "//CryptographyConfiguration/DefaultHmacProvider_Passphrase");
            Sanitise(doc, "//Proxy/ProxyPassword");

            return doc.OuterXml;
        }

        /// <summary>
        /// The selector can match several nodes, and each non-empty one is masked; a selector that
        /// matches nothing leaves the document unchanged.
        /// </summary>
        private static void Sanitise(XmlDocument doc, string selector)
        {
            var passwordNodes = doc.SafeSelectNodes(selector);

            foreach (XmlNode node in passwordNodes)
            {
                if (node != null && !string.IsNullOrEmpty(node.InnerText))
                {
                    node.InnerText = _token;
                }
            }
        }
    }
}
