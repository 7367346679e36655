using System.IO;
using System.Xml;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorInterfaces.Helpers
{
    /// <summary>
    /// Creates XML documents that never resolve external resources or process DTDs.
    /// </summary>
    public class Xml
    {
        protected Xml()
        {
        }

        public static XmlDocument CreateSafeXmlDocument()
        {
            return new XmlDocumentEx();
        }

        /// <summary>
        /// As CreateSafeXmlDocument, with SanitiseAndLoad; the logger (optional) hears about
        /// removed characters.
        /// </summary>
        public static XmlDocumentEx CreateSafeXmlDocumentEx(ILogger logger = null)
        {
            return new XmlDocumentEx(logger);
        }
    }

    /// <summary>
    /// An XmlDocument with no XmlResolver whose Load and LoadXml ignore any DTD.
    /// </summary>
    public class XmlDocumentEx : XmlDocument
    {
        private readonly ILogger _logger;

        public XmlDocumentEx(ILogger logger = null)
        {
            _logger = logger;
            XmlResolver = null;
        }

        private static XmlReaderSettings SafeSettings()
        {
            return new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                // As the classic LoadXml: character references such as &#x1; are accepted.
                CheckCharacters = false
            };
        }

        public override void LoadXml(string xml)
        {
            using (var reader = XmlReader.Create(new StringReader(xml), SafeSettings()))
                Load(reader);
        }

        public override void Load(string filename)
        {
            using (var reader = XmlReader.Create(filename, SafeSettings()))
                Load(reader);
        }

        public override void Load(Stream inStream)
        {
            using (var reader = XmlReader.Create(inStream, SafeSettings()))
                Load(reader);
        }

        public override void Load(TextReader txtReader)
        {
            using (var reader = XmlReader.Create(txtReader, SafeSettings()))
                Load(reader);
        }

        /// <summary>
        /// Removes characters that XML 1.0 forbids (raw or as character references), warns
        /// through the logger with additionalInfo when any were removed, then loads. A malformed
        /// document still throws XmlException.
        /// </summary>
        public void SanitiseAndLoad(string xml, AdditionalInfo additionalInfo)
        {
            var clean = XmlSanitiser.SanitiseForQlik(xml);
            if (_logger != null && xml != null && clean.Length != xml.Length)
                _logger.Warn(this, $"Removed {xml.Length - clean.Length} characters that are invalid in XML before loading.", additionalInfo);
            LoadXml(clean);
        }
    }
}
