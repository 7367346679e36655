using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace APIConnectorEngine.Dalnebex.WebServer
{
	/// <summary>
	/// A QVX file in its plainest form: the XML &lt;QvxTableHeader&gt; (version 1.0, no separator
	/// byte, BlockSize 0), a 0x00 byte, then the rows as binary records with no record separator.
	/// Every field is QVX_TEXT, QVX_COUNTED with a 4-byte little-endian length, UTF-8
	/// (CodePage 65001), NullRepresentation QVX_NULL_FLAG_SUPPRESS_DATA: each value starts with a
	/// flag byte, 1 for null (nothing follows) or 0 followed by the length and the bytes.
	/// Numbers and dates go as text too, so the loading app interprets them. An error after rows
	/// went out cannot be carried, so the file just ends at the last whole record.
	/// </summary>
	internal class QvxFormatWriter : TabularFormatWriter
	{
		private static readonly Encoding Utf8 = new UTF8Encoding(false);

		internal override string ContentType => "text/xml+qvx";

		protected override string Header()
		{
			// The XML header is text; the binary part follows from Write.
			return null;
		}

		internal override void Start(string tableName, DataTable first)
		{
			base.Start(tableName, first);
			Output.Write(BuildHeader());
		}

		private byte[] BuildHeader()
		{
			var settings = new XmlWriterSettings { Encoding = Utf8, Indent = true, OmitXmlDeclaration = false };
			using (var ms = new MemoryStream())
			{
				using (var w = XmlWriter.Create(ms, settings))
				{
					w.WriteStartDocument();
					w.WriteStartElement("QvxTableHeader");
					w.WriteElementString("MajorVersion", "1");
					w.WriteElementString("MinorVersion", "0");
					w.WriteElementString("CreateUtcTime", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
					w.WriteElementString("TableName", TableName ?? "");
					w.WriteElementString("UsesSeparatorByte", "false");
					w.WriteElementString("BlockSize", "0");
					w.WriteStartElement("Fields");
					foreach (var name in ColumnNames)
					{
						w.WriteStartElement("QvxFieldHeader");
						w.WriteElementString("FieldName", name);
						w.WriteElementString("Type", "QVX_TEXT");
						w.WriteElementString("Extent", "QVX_COUNTED");
						w.WriteElementString("NullRepresentation", "QVX_NULL_FLAG_SUPPRESS_DATA");
						w.WriteElementString("BigEndian", "false");
						w.WriteElementString("CodePage", "65001");
						w.WriteElementString("ByteWidth", "4");
						w.WriteElementString("FixPointDecimals", "0");
						w.WriteStartElement("FieldFormat");
						w.WriteElementString("Type", "UNKNOWN");
						w.WriteEndElement();
						w.WriteEndElement();
					}
					w.WriteEndElement();
					w.WriteEndElement();
					w.WriteEndDocument();
				}
				ms.WriteByte(0);
				return ms.ToArray();
			}
		}

		internal override void Write(DataTable dt)
		{
			var cols = new DataColumn[ColumnNames.Length];
			var names = SourceNames;
			for (int i = 0; i < cols.Length; i++)
			{
				int index = dt.Columns.IndexOf(names[i]);
				cols[i] = index < 0 ? null : dt.Columns[index];
			}
			using (var ms = new MemoryStream())
			{
				foreach (DataRow row in dt.Rows)
				{
					if (row.RowState == DataRowState.Deleted)
						continue;
					foreach (var col in cols)
					{
						var text = col == null ? null : CellText.ToText(CellText.Normalise(row[col]));
						if (text == null)
						{
							ms.WriteByte(1);
							continue;
						}
						var bytes = Utf8.GetBytes(text);
						ms.WriteByte(0);
						ms.Write(BitConverter.IsLittleEndian ? BitConverter.GetBytes(bytes.Length) : Reverse(BitConverter.GetBytes(bytes.Length)), 0, 4);
						ms.Write(bytes, 0, bytes.Length);
					}
				}
				Output.Write(ms.ToArray());
			}
		}

		protected override void AppendRow(StringBuilder sb, object[] values, DataColumn[] cols)
		{
			throw new NotSupportedException("QVX rows are binary; see Write.");
		}

		private static byte[] Reverse(byte[] b)
		{
			Array.Reverse(b);
			return b;
		}
	}
}
