namespace APIConnectorInterfaces.Tables_and_Data.Parameters
{
    /// <summary>
    /// Flags for tables that touch the disk, localhost or state shared with related tables.
    /// </summary>
    public enum eSpecialTableRequirement
    {
        WritesDataToDisk,
        ReadsDataFromDisk,
        MayReadDataFromDisk,
        MightAccessLocalHost,
        CanStoreStateForRelatedTable,
        RequiresStoredDataFromRelatedTable
    }
}
