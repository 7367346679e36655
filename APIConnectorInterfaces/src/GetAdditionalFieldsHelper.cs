namespace APIConnectorInterfaces
{
    /// <summary>
    /// Load-script fragments for IAddAdditionalScriptBasedFields.GetAdditionalFields: a field
    /// derived from a text column, read with a load-script interpretation format, e.g.
    /// Timestamp(Timestamp#(left(created, 10), 'YYYY-MM-DD')) AS [Issues.created_Timestamp].
    /// </summary>
    public static class GetAdditionalFieldsHelper
    {
        /// <summary>
        /// The field [qualifier.column_Timestamp] from expr read with format.
        /// </summary>
        public static string Timestamp(string expr, string format, string qualifier, string column)
        {
            return Field("Timestamp", expr, format, qualifier, column);
        }

        /// <summary>
        /// expr must already be a timestamp the load script can read with its default format.
        /// </summary>
        public static string Timestamp(string expr, string qualifier, string column)
        {
            return Field("Timestamp", expr, null, qualifier, column);
        }

        /// <summary>
        /// The field [qualifier.column_Date] from expr read with format.
        /// </summary>
        public static string Date(string expr, string format, string qualifier, string column)
        {
            return Field("Date", expr, format, qualifier, column);
        }

        /// <summary>
        /// The date part of a timestamp expr the load script can read with its default format.
        /// </summary>
        public static string Date(string expr, string qualifier, string column)
        {
            return "Date(Floor(" + expr + ")) AS " + FieldName(qualifier, column, "Date");
        }

        /// <summary>
        /// The field [qualifier.column_Time] from expr read with format.
        /// </summary>
        public static string Time(string expr, string format, string qualifier, string column)
        {
            return Field("Time", expr, format, qualifier, column);
        }

        /// <summary>
        /// The time part of a timestamp expr the load script can read with its default format.
        /// </summary>
        public static string Time(string expr, string qualifier, string column)
        {
            return "Time(Frac(" + expr + ")) AS " + FieldName(qualifier, column, "Time");
        }

        private static string Field(string function, string expr, string format, string qualifier, string column)
        {
            string value = format == null
                ? expr
                : function + "#(" + expr + ", '" + format.Replace("'", "''") + "')";
            return function + "(" + value + ") AS " + FieldName(qualifier, column, function);
        }

        /// <summary>
        /// [qualifier.column_suffix], or [column_suffix] without a qualifier; ']' is doubled.
        /// </summary>
        private static string FieldName(string qualifier, string column, string suffix)
        {
            string name = column + "_" + suffix;
            if (!string.IsNullOrEmpty(qualifier))
                name = qualifier.TrimEnd('.') + "." + name;
            return "[" + name.Replace("]", "]]") + "]";
        }
    }
}
