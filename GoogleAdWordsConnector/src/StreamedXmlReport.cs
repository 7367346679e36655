using System.Data;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces;

namespace Connector
{
	/// <summary>
	/// Reads an AdWords report in the XML download format as a stream: the columns come from
	/// report/table/columns/column (their name attributes), each report/table/row gives one row from
	/// its attributes. Rows are written in batches, so a large report is never held whole.
	/// </summary>
	internal class StreamedXmlReport : IReportStrategy
	{
		private const int BATCH_SIZE = 5000;

		public string Format => "XML";

		public void Write(RequestPackage r, IHttpHelperBasicResponse response, int? limit, IProgress progress)
		{
			var table = new DataTable();
			var rowCount = 0;
			using (var stream = response.Response.GetResponseStream())
			using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
			{
				while (reader.Read())
				{
					if (reader.NodeType != XmlNodeType.Element)
						continue;
					if (reader.Name == "column")
					{
						table.Columns.Add(reader.GetAttribute("name"));
					}
					else if (reader.Name == "row")
					{
						if (limit.HasValue && rowCount >= limit.Value)
							break;
						var row = table.NewRow();
						foreach (DataColumn c in table.Columns)
							row[c] = reader.GetAttribute(c.ColumnName);
						table.Rows.Add(row);
						rowCount++;
						if (table.Rows.Count >= BATCH_SIZE)
						{
							r.Write(table);
							table.Clear();
							progress.Set(0, rowCount, rowCount + " rows read.");
							if (progress.Cancelled)
								return;
						}
					}
				}
			}
			// The last batch, and the columns alone when the report has no rows.
			if (table.Rows.Count > 0 || rowCount == 0)
				r.Write(table);
		}
	}
}
