/*
 * Describes the expected columns of a table, each with an optional data type, together with
 * optional error and column modes. ToXml writes this description out, leaving the mode elements
 * empty when unset. CreateDataTable turns the column list into an empty DataTable with matching
 * column types.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using APIConnectorInterfaces.Exceptions;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters
{
	public class TableColumn
	{
		public string Name { get; private set; }
		public eDataType? Type { get; private set; }

		public TableColumn(string name, eDataType? type = null)
		{
			this.Name = name;
			this.Type = type;
		}

		public XElement ToXml()
		{
			// An unset type is written as an empty Type element instead of being omitted.
			return new XElement("Column", new XElement("Name", Name), new XElement("Type", (Type.HasValue) ? Type.ToString() : ""));
		}
	}

	public class TableSchema
	{
		public IEnumerable<TableColumn> Columns { get; set; }
		public eSchemaErrorMode? ErrorMode { get; internal set; }
		public eSchemaColumnMode? ColumnMode { get; internal set; }

		public TableSchema()
		{
		}

		public TableSchema(IEnumerable<TableColumn> columns, eSchemaErrorMode? errorMode = null, eSchemaColumnMode? colMode = null)
		{
			Columns = columns;
			ErrorMode = errorMode;
			ColumnMode = colMode;
		}

		public XElement ToXml()
		{
			XElement xCols = null;

			// With no columns the Columns element is left out entirely, since XElement skips null
			// content.
			if (Columns != null)
				xCols = new XElement("Columns", Columns.ToList().Select(c => c.ToXml()));

			return new XElement("TableSchema",
				new XElement("ColumnMode", (ColumnMode.HasValue) ? ColumnMode.ToString() : ""),
				new XElement("ErrorMode", (ErrorMode.HasValue) ? ErrorMode.ToString() : "")				
				, xCols
			);
		}

		/// <summary>
		/// Columns must be set. Each becomes a DataColumn in list order, and a null or other type
		/// gets DataTable's default column type, string.
		/// </summary>
		public DataTable CreateDataTable()
		{
			var table = new DataTable();
			foreach (var col in Columns)
			{
				switch (col.Type)
				{
					case eDataType.Boolean:
						table.Columns.Add(col.Name, typeof (bool));
						break;

					case eDataType.Datetime:
						table.Columns.Add(col.Name, typeof (DateTime));
						break;

					case eDataType.Decimal:
						table.Columns.Add(col.Name, typeof (decimal));
						break;

					case eDataType.Integer:
						table.Columns.Add(col.Name, typeof (int));
						break;

					case eDataType.String:
						table.Columns.Add(col.Name, typeof (string));
						break;

					default:
						table.Columns.Add(col.Name);
						break;
				}
			}

			return table;
		}
	}
}
