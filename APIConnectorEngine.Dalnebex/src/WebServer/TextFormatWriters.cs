using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using APIConnectorInterfaces.Tables_and_Data;

namespace APIConnectorEngine.Dalnebex.WebServer
{
	/// <summary>
	/// One line per row, fields joined by Separator after Escape, CRLF line ends, a header line
	/// first; an error after rows is a last line holding only the message.
	/// </summary>
	internal abstract class DelimitedFormatWriter : TabularFormatWriter
	{
		protected abstract string Separator { get; }

		protected abstract string Escape(string field);

		protected override string Header() => ColumnNames.Length == 0 ? "" : Line(ColumnNames);

		protected override void AppendRow(StringBuilder sb, object[] values, DataColumn[] cols)
		{
			sb.Append(Line(values.Select(CellText.ToText)));
		}

		internal override void WriteError(string message) => Output.Write(Line(new[] { message }));

		private string Line(System.Collections.Generic.IEnumerable<string> fields)
		{
			return string.Join(Separator, fields.Select(f => f == null ? "" : Escape(f))) + "\r\n";
		}
	}

	/// <summary>
	/// Comma separated values as RFC 4180: a field is quoted (quotes doubled) when it holds a comma,
	/// a quote, CR or LF.
	/// </summary>
	internal class CsvFormatWriter : DelimitedFormatWriter
	{
		internal override string ContentType => "text/csv; charset=utf-8";

		protected override string Separator => ",";

		protected override string Escape(string field)
		{
			if (field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
				return field;
			return "\"" + field.Replace("\"", "\"\"") + "\"";
		}
	}

	/// <summary>
	/// Tab separated values. Tabs and line breaks inside a value become spaces, as the format has
	/// no quoting.
	/// </summary>
	internal class TsvFormatWriter : DelimitedFormatWriter
	{
		internal override string ContentType => "text/tab-separated-values; charset=utf-8";

		protected override string Separator => "\t";

		protected override string Escape(string field)
		{
			return field.Replace("\r\n", " ").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
		}
	}

	/// <summary>
	/// An HTML page holding one table. Cells are HTML-encoded, or drawn by the column's renderer
	/// (EXT_GetDataColumnRenderer) when it has one.
	/// </summary>
	internal class HtmlFormatWriter : TabularFormatWriter
	{
		internal override string ContentType => "text/html; charset=utf-8";

		protected override string Header()
		{
			var sb = new StringBuilder();
			sb.Append("<!DOCTYPE html>\r\n<html><head><meta charset=\"utf-8\" /><title>")
				.Append(WebUtility.HtmlEncode(TableName ?? ""))
				.Append("</title></head><body>\r\n<table>\r\n<thead><tr>");
			foreach (var name in ColumnNames)
				sb.Append("<th>").Append(WebUtility.HtmlEncode(name)).Append("</th>");
			sb.Append("</tr></thead>\r\n<tbody>\r\n");
			return sb.ToString();
		}

		protected override void AppendRow(StringBuilder sb, object[] values, DataColumn[] cols)
		{
			sb.Append("<tr>");
			for (int i = 0; i < values.Length; i++)
			{
				var renderer = cols[i]?.EXT_GetDataColumnRenderer();
				sb.Append("<td>")
					.Append(renderer != null ? renderer.CreateHtml(values[i]) : WebUtility.HtmlEncode(CellText.ToText(values[i]) ?? ""))
					.Append("</td>");
			}
			sb.Append("</tr>\r\n");
		}

		/// <summary>
		/// Closes the table and adds the message in a paragraph of class "error" after it.
		/// </summary>
		internal override void WriteError(string message)
		{
			Output.Write("</tbody>\r\n</table>\r\n<p class=\"error\">" + WebUtility.HtmlEncode(message) + "</p>\r\n");
			_tableClosed = true;
		}

		protected override string Footer() => (_tableClosed ? "" : "</tbody>\r\n</table>\r\n") + "</body></html>\r\n";

		private bool _tableClosed;
	}
}
