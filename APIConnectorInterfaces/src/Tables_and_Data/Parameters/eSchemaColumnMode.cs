/*
 * ColumnsFixed is 0 and ColumnsDependOnInputParameters is 1, while IGNORE is set to 2. ExactMatch,
 * Fixed, UserDefined and DoNotTrimUnlessConfigured all equal ColumnsFixed (0).
 */
namespace APIConnectorInterfaces.Tables_and_Data.Parameters
{
    public enum eSchemaColumnMode
    {
        ColumnsFixed,
        ColumnsDependOnInputParameters,
        /// Fixed columns; extra columns in the data are ignored.
        IGNORE = 2,
        ExactMatch = ColumnsFixed,
        Fixed = ColumnsFixed,
        UserDefined = ColumnsFixed,
        DoNotTrimUnlessConfigured = ColumnsFixed,
        AllColumnsCanOccurInAnyUsage = ColumnsDependOnInputParameters,
        ignore_extra_columns = IGNORE
    }
}
