namespace APIConnectorInterfaces.Tables_and_Data.Parameters
{
    /// <summary>
    /// Report schema errors as one status row or as an exception.
    /// </summary>
    public enum eSchemaErrorMode
    {
        SingleRowWithStatusColum,
        Exception,
        /// Schema errors are ignored and the rows are kept.
        IGNORE = 2,
        /// Rows that do not fit the schema are dropped; the other rows are still processed.
        throw_away_rows_but_process_other_rows_if_possible = 3,
        MergeErrors = SingleRowWithStatusColum,
        AlwaysShowOnNoData = SingleRowWithStatusColum,
        THROW_EXCEPTION = Exception,
        ThrowSchemaErrorExceptionIfColumnDoesntExist = Exception,
        Error = Exception,
        ThrowOnDuplicates = Exception,
        Permanent = Exception,
        IgnoreSchemaErrorsWithReasonableFieldLengths = IGNORE,
        SchemaNotVerifiable = IGNORE
    }
}
