using System.Xml;

namespace APIConnectorInterfaces.Tables_and_Data.Sels
{
    /// <summary>
    /// An XPath selector with a second XPath that is read when the first finds nothing.
    /// </summary>
    public class DualSelectorXPath : SelectorXPath
    {
        public string XPath2 { get; set; }

        public override object Evaluate(XmlNode row, XmlNamespaceManager nsm)
        {
            string text = SelectText(row, nsm, XPath) ?? SelectText(row, nsm, XPath2);
            if (text == null)
            {
                return DefaultValue;
            }
            return Finish(text);
        }
    }
}
