namespace APIConnectorInterfaces.Tables_and_Data.Parameters
{
    /// <summary>
    /// Type that a parameter value is parsed as.
    /// </summary>
    public enum eInputParameterType
    {
        String,
        Date,
        Integer,
        Double,
        XML,
        Boolean,
        JSON
    }
}
