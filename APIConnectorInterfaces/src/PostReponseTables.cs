using System;
using System.Collections.Generic;
using System.Data;
using APIConnectorInterfaces.Exceptions;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// Tables a request leaves behind under a request stamp, so a later request for another table
    /// with the same stamp can read them (for example the response details of a POST).
    /// </summary>
    public class PostReponseTables
    {
        private readonly string _owner;
        private readonly Dictionary<string, Tuple<DataTable, Action>> _tables = new Dictionary<string, Tuple<DataTable, Action>>();

        public PostReponseTables(string owner)
        {
            _owner = owner;
        }

        private static string Key(string tableName, string stamp) => tableName + "\n" + stamp;

        /// <summary>
        /// Keeps the table under the stamp; refresh, when given, runs before each read.
        /// </summary>
        public void Set(string tableName, string stamp, DataTable table, Action refresh = null)
        {
            lock (_tables)
                _tables[Key(tableName, stamp)] = Tuple.Create(table, refresh);
        }

        /// <summary>
        /// Writes the table kept under the stamp as the whole answer to the request.
        /// </summary>
        public void WriteTable(RequestPackage r, string stamp, string tableName)
        {
            Tuple<DataTable, Action> entry;
            lock (_tables)
                _tables.TryGetValue(Key(tableName, stamp), out entry);
            if (entry == null)
                throw new APIConnectorException("No " + tableName + " data was kept by " + _owner + " for the request stamp '" + stamp + "'. Run the request that sets this stamp first.", this);
            entry.Item2?.Invoke();
            r.WriteSingle(entry.Item1);
        }
    }
}
