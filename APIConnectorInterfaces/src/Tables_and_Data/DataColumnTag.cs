using System;

namespace APIConnectorInterfaces.Tables_and_Data
{
    /// <summary>
    /// Type metadata stored on a DataColumn (see DataExtensions.EXT_SetDataColumnTag): the
    /// column's type and the format of its source text.
    /// </summary>
    public class DataColumnTag
    {
        public eDataType DataType { get; set; }

        /// <summary>
        /// The format the cell text is written in, e.g. "yyyyMMdd".
        /// </summary>
        public string DateFormat { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// When set, a cell text for which it returns true is treated as null rather than
        /// converted (e.g. "(other)" in a date column).
        /// </summary>
        public Func<string, bool> IsValueNull { get; set; }
    }
}
