namespace APIConnectorInterfaces.Tables_and_Data
{
    /// <summary>
    /// Column types in the output tables.
    /// </summary>
    public enum eDataType
    {
        String,
        Integer,
        Date,
        Time,
        Datetime,
        Decimal,
        Boolean,
        Geopoint
    }
}
