/*
 * Writes a DataTable with optional extra info and returns a bool.
 */
using System.Data;

namespace APIConnectorInterfaces.Tables_and_Data
{
    public interface ITableWriter
    {
        bool WriteTable(DataTable dt, AdditionalWriteTableInfo x = null);
    }
}
