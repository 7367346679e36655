/*
 * Resolves the value through the optional callback, then reads the result with XmlReader to its
 * end. Any XmlException becomes an unparsable-parameter error whose extra text is the parser's
 * message.
 */
using System;
using System.IO;
using System.Xml;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// The value, after resolve (which may load an "@" file reference), must be a well-formed XML
    /// document. DTDs are refused.
    /// </summary>
    public class XmlValidationRule : IValidationRule
    {
        private readonly Func<string, FileSystemAccess, string> _resolve;
        private readonly FileSystemAccess _fileSystemAccess;

        public XmlValidationRule(Func<string, FileSystemAccess, string> resolve, FileSystemAccess fileSystemAccess)
        {
            _resolve = resolve;
            _fileSystemAccess = fileSystemAccess;
        }

        public string Description => "Is well-formed XML.";

        public void Run(string key, string value, string label)
        {
            var text = _resolve != null ? _resolve(value, _fileSystemAccess) : value;
            // Prohibit makes a DOCTYPE raise an XmlException, and a null resolver stops the reader
            // from fetching external resources.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            try
            {
                // Null becomes "", which fails as a document with no root element.
                using (var reader = XmlReader.Create(new StringReader(text ?? ""), settings))
                {
                    // The reader reports well-formedness errors only when it reaches them, so the
                    // loop must run to the end; stopping early would pass a document that is
                    // broken further on.
                    while (reader.Read())
                    {
                    }
                }
            }
            catch (XmlException ex)
            {
                ValidationRuleHelper.ThrowUnparsableParameterException(key, value, label, "well-formed XML document", ex.Message);
            }
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            return validationRule is XmlValidationRule;
        }
    }
}
