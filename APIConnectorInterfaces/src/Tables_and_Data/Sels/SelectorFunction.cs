using System;
using System.Xml;

namespace APIConnectorInterfaces.Tables_and_Data.Sels
{
    /// <summary>
    /// The cell is whatever GetValue returns for the row node (a string, number, list, ...).
    /// </summary>
    public class SelectorFunction : Selector
    {
        public SelectorFunction()
        {
        }

        public SelectorFunction(string name)
        {
            Name = name;
        }

        public Func<XmlNode, XmlNamespaceManager, object> GetValue { get; set; }

        /// <summary>
        /// Null when GetValue is not set.
        /// </summary>
        public override object Evaluate(XmlNode row, XmlNamespaceManager nsm)
        {
            return GetValue?.Invoke(row, nsm);
        }
    }
}
