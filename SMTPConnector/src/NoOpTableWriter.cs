/*
 * Implements the table-writer interface so that any table is accepted and reported written,
 * without storing anything.
 */
using System.Data;

namespace SMTPConnector
{
    class NoOpTableWriter : APIConnectorInterfaces.Tables_and_Data.ITableWriter
    {
        bool APIConnectorInterfaces.Tables_and_Data.ITableWriter.WriteTable(System.Data.DataTable dt, APIConnectorInterfaces.Tables_and_Data.AdditionalWriteTableInfo x)
        {
            // Ignores dt and x, even null, so every call reports success.
            return true;
        }
    }
}
