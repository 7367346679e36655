namespace APIConnectorInterfaces.Tables_and_Data.Parameters
{
    /// <summary>
    /// Whether columns are fixed or change with the inputs.
    /// </summary>
    public enum eSchemaColumnMode
    {
        ColumnsFixed,
        ColumnsDependOnInputParameters
    }
}
