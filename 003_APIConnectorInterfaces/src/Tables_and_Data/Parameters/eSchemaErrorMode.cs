namespace APIConnectorInterfaces.Tables_and_Data.Parameters
{
    /// <summary>
    /// Report schema errors as one status row or as an exception.
    /// </summary>
    public enum eSchemaErrorMode
    {
        SingleRowWithStatusColum,
        Exception
    }
}
