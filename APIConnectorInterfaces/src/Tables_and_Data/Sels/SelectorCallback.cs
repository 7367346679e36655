using System;
using System.Xml;

namespace APIConnectorInterfaces.Tables_and_Data.Sels
{
    /// <summary>
    /// The cell is whatever Callback returns for the row node.
    /// </summary>
    public class SelectorCallback : Selector
    {
        public Func<XmlNode, XmlNamespaceManager, object> Callback { get; set; }

        /// <summary>
        /// Null when Callback is not set.
        /// </summary>
        public override object Evaluate(XmlNode row, XmlNamespaceManager nsm)
        {
            return Callback?.Invoke(row, nsm);
        }
    }
}
