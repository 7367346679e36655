namespace APIConnectorInterfaces.Tables_and_Data
{
    /// <summary>
    /// Extra facts about a table passed to ITableWriter.WriteTable; null means an ordinary
    /// (possibly repeated) write.
    /// </summary>
    public class AdditionalWriteTableInfo
    {
        /// <summary>
        /// The write holds the whole table in one go.
        /// </summary>
        public static readonly AdditionalWriteTableInfo SingleTable = new AdditionalWriteTableInfo(true);

        private AdditionalWriteTableInfo(bool isOnlyOneTable)
        {
            IsOnlyOneTable = isOnlyOneTable;
        }

        public bool IsOnlyOneTable { get; }
    }
}
