using APIConnectorInterfaces.Tables_and_Data;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// A known column type and the format of its source text, for IDataHelper.SetKnownColumnTypes.
    /// </summary>
    public class DataTypeInfo
    {
        public eDataType DataType { get; set; }

        public string DateFormat { get; set; }
    }
}
