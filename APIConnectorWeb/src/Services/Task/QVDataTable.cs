/*
 * Plain holders for table data sent to the UI. QVDataTable pairs a column sequence with a row
 * sequence. QVColumn carries a key, a caption-style label and a renderer. QVRow is a dictionary
 * from column key to cell value.
 */
using System.Collections.Generic;
using APIConnectorInterfaces.Tables_and_Data.Rendering;
using APIConnectorWeb.Interfaces.ITask;

namespace APIConnectorWeb.Services.Task
{
    public class QVDataTable : IQVDataTable
    {
        private readonly IEnumerable<IQVCol> columns;
        private readonly IEnumerable<IQVRow> rows;

        public IEnumerable<IQVCol> Columns
        {
            get { return columns; }
        }

        public IEnumerable<IQVRow> Rows
        {
            get { return rows; }
        }

        public QVDataTable(IEnumerable<IQVCol> columns, IEnumerable<IQVRow> rows)
        {
            // The sequences are stored as given, without a copy.
            this.columns = columns;
            this.rows = rows;
        }
    }
    
    public class QVColumn : IQVCol
    {
        private readonly string key;
        private readonly string label;

        public string Key
        {
            get { return key; }
        }

        public string Label
        {
            get { return label; }
        }

        public IDataColumnRenderer Renderer { get; private set; }

        public QVColumn(string key, string label, IDataColumnRenderer renderer)
        {
            this.key = key;
            this.label = label;

            Renderer = renderer;
        }
    }
    
    /// <summary>
    /// Callers fill a row by column Key, so a row's keys line up with the table's column keys.
    /// </summary>
    public class QVRow : Dictionary<string, object>, IQVRow
    {
    }
}
