namespace APIConnectorInterfaces.Tables_and_Data.Rendering
{
    /// <summary>
    /// One row of a table shown in the web UI: the cell values by column key.
    /// </summary>
    public interface IQVRow
    {
        object this[string key] { get; }
    }
}
