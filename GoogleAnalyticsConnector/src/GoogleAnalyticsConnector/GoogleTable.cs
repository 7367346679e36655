using APIConnectorInterfaces.Tables_and_Data.Parameters;

namespace GoogleAnalyticsConnector
{
    /// <summary>
    /// A table of this connector: its definition plus the API path it reads (UrlTemplate, relative
    /// to the API root) and the columns dropped from its output (ColsToRemove, null for none).
    /// onRequestTable finds every table of this connector as a GoogleTable.
    /// </summary>
    public class GoogleTable : TableDefinition
    {
        public GoogleTable(string name) : base(name)
        {
        }

        public string UrlTemplate { get; set; }

        public string[] ColsToRemove { get; private set; }

        public GoogleTable SetColsToRemove(string[] colsToRemove)
        {
            ColsToRemove = colsToRemove;
            return this;
        }
    }
}
