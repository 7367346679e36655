#if !LIGHTWEIGHT_DLL
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Tables_and_Data;
using System;
using System.Collections.Generic;
using System.Data;

namespace APIConnectorInterfaces.Implementations
{
    public class DummyTableWriter : APIConnectorInterfaces.Tables_and_Data.ITableWriter
    {
        public DataTable MasterNotThreadSafe { get; set; }

        public int RawWriteCount { get; private set; }
        public int WriteCount { get; private set; }
        public int WriteSingleCount { get; private set; }

        private readonly object _lock = new object();

        public event EventHandler<TableWrittenEventArgs> TableWritten;

        public IList<DataColumn> GetColsThreadSafe()
        {
            lock (_lock)
            {
                var l = new List<DataColumn>();
                if (MasterNotThreadSafe != null)
                {
                    foreach (DataColumn c in MasterNotThreadSafe.Columns)
                    {
                        l.Add(c);
                    }
                }
                return l;
            }
        }

        public int GetTotalRowCountThreadSafe()
        {
            lock (_lock)
            {
                if (MasterNotThreadSafe != null)
                {
                    return MasterNotThreadSafe.Rows.Count;
                }
                return 0;
            }
        }

        public string GetRawMimeTypeThreadSafe()
        {
            lock (_lock)
            {
                return MasterNotThreadSafe.EXT_GetRawDataMimeType();
            }
        }

        public IList<DataRow> GetRowsThreadSafe(int fromRow)
        {
            lock (_lock)
            {
                var l = new List<DataRow>();
                if (MasterNotThreadSafe != null)
                {
                    for (int i = fromRow; i < MasterNotThreadSafe.Rows.Count; i++)
                    {
                        l.Add(MasterNotThreadSafe.Rows[i]);
                    }
                }
                return l;
            }
        }

        public class TableWrittenEventArgs : EventArgs
        {
            public DataTable Table;
        }

        #region ITableWriter

        bool ITableWriter.WriteTable(DataTable dt, AdditionalWriteTableInfo x)
        {
            lock (_lock)
            {
                if (dt.Columns.Count == 0)
                {
                    throw new QwcException("No columns returned");
                }

                foreach (DataColumn column in dt.Columns)
                {
                    column.ColumnName = Helpers.Helpers.EnsureColNameQlikCompatible(column.ColumnName);
                }

                if (MasterNotThreadSafe == null)
                {
                    MasterNotThreadSafe = dt.Copy();
                }
                else
                {
                    if (dt.EXT_GetIsRaw())
                    {
                        RawWriteCount++;
                        object previous = MasterNotThreadSafe.Rows[0][CONSTS.RAW_Table_Column_Name];
                        object ammendment = dt.Rows[0][CONSTS.RAW_Table_Column_Name];
                        if (previous is byte[] && ammendment is byte[])
                        {
                            MasterNotThreadSafe.Rows[0][CONSTS.RAW_Table_Column_Name] = Helpers.Util.ConcatenateArrays((byte[])previous, (byte[])ammendment);
                        }
                        else if (previous is string && ammendment is string)
                        {
                            MasterNotThreadSafe.Rows[0][CONSTS.RAW_Table_Column_Name] = ((string)previous) + ((string)ammendment);
                        }
                        else
                        {
                            throw new QwcException($"Unexpected situation adding raw data of type {ammendment.GetType()} to previous data of type {previous.GetType()}");
                        }
                    }
                    else
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            var newRow = MasterNotThreadSafe.NewRow();
                            foreach (var col in MasterNotThreadSafe.Columns)
                            {
                                var colname = ((DataColumn)col).ColumnName;
                                if (dt.Columns.Contains(colname))
                                {
                                    newRow[colname] = row[colname];
                                }
                            }
                            MasterNotThreadSafe.Rows.Add(newRow);
                        }
                    }
                }
            }

            if (x != null && x.IsOnlyOneTable)
            {
                WriteSingleCount++;
            }
            else
            {
                WriteCount++;
            }

            TableWritten?.Invoke(this, new TableWrittenEventArgs() { Table = dt });
            return true;
        }

        #endregion ITableWriter
    }
}
#endif
