using System.Xml;
using APIConnectorInterfaces.Tables_and_Data.Rendering;

namespace APIConnectorInterfaces.Tables_and_Data.Sels
{
    /// <summary>
    /// One output column: its name, type, source format and renderer. A plain Selector has no
    /// source, so its cells stay empty until the connector fills them.
    /// </summary>
    public class Selector
    {
        /// <summary>
        /// The column name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The column type; unset means eDataType.String.
        /// </summary>
        public eDataType Type { get; set; }

        /// <summary>
        /// The format of the source text (e.g. the date format used to read a DateTime value).
        /// </summary>
        public string FormatString { get; set; }

        /// <summary>
        /// Renders the column's cells as HTML in the web UI; null means plain, encoded text.
        /// </summary>
        public IDataColumnRenderer Renderer { get; set; }

        /// <summary>
        /// Free label for grouping columns, e.g. "Advanced" or "Custom".
        /// </summary>
        public string Tag { get; set; }

        /// <summary>
        /// The cell value for one row node, before any conversion to the column type. Null when
        /// there is no value.
        /// </summary>
        public virtual object Evaluate(XmlNode row, XmlNamespaceManager nsm)
        {
            return null;
        }
    }
}
