using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace APIConnectorEngine.Dalnebex.WebServer
{
	/// <summary>
	/// A JSON array of row objects keyed by column name. Numbers and booleans stay JSON numbers
	/// and booleans, null cells are null, everything else is a string.
	/// </summary>
	internal class JsonFormatWriter : TabularFormatWriter
	{
		private bool _anyRow;

		internal override string ContentType => "application/json; charset=utf-8";

		protected override string Header() => "[";

		protected override void AppendRow(StringBuilder sb, object[] values, DataColumn[] cols)
		{
			sb.Append(_anyRow ? ",\r\n{" : "\r\n{");
			_anyRow = true;
			for (int i = 0; i < values.Length; i++)
			{
				if (i > 0)
					sb.Append(',');
				AppendString(sb, ColumnNames[i]);
				sb.Append(':');
				AppendValue(sb, values[i]);
			}
			sb.Append('}');
		}

		/// <summary>
		/// A last element {"error": message}, so the array stays valid JSON.
		/// </summary>
		internal override void WriteError(string message)
		{
			var sb = new StringBuilder(_anyRow ? ",\r\n{\"error\":" : "\r\n{\"error\":");
			AppendString(sb, message);
			Output.Write(sb.Append('}').ToString());
			_anyRow = true;
		}

		protected override string Footer() => _anyRow ? "\r\n]" : "]";

		private static void AppendValue(StringBuilder sb, object value)
		{
			switch (value)
			{
				case null:
					sb.Append("null");
					return;
				case bool b:
					sb.Append(b ? "true" : "false");
					return;
				case double d when double.IsNaN(d) || double.IsInfinity(d):
				case float f when float.IsNaN(f) || float.IsInfinity(f):
					sb.Append("null");
					return;
				case double _:
				case float _:
				case decimal _:
				case int _:
				case long _:
				case short _:
				case byte _:
				case sbyte _:
				case uint _:
				case ulong _:
				case ushort _:
					sb.Append(((IFormattable)value).ToString(value is double || value is float ? "R" : null, CultureInfo.InvariantCulture));
					return;
				default:
					AppendString(sb, CellText.ToText(value));
					return;
			}
		}

		internal static void AppendString(StringBuilder sb, string s)
		{
			sb.Append('"');
			foreach (var c in s ?? "")
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					case '\b': sb.Append("\\b"); break;
					case '\f': sb.Append("\\f"); break;
					default:
						if (c < 0x20 || c == '\u2028' || c == '\u2029')
							sb.Append("\\u").Append(((int)c).ToString("x4"));
						else
							sb.Append(c);
						break;
				}
			}
			sb.Append('"');
		}
	}

	/// <summary>
	/// XML: &lt;DATA&gt; holding one &lt;ROW&gt; per row, with an element per column (name
	/// encoded by XmlConvert.EncodeLocalName); a null cell has no element.
	/// </summary>
	internal class XmlFormatWriter : TabularFormatWriter
	{
		private string[] _elementNames = new string[0];

		internal override string ContentType => "text/xml; charset=utf-8";

		protected override string Header()
		{
			_elementNames = ColumnNames.Select(n => XmlConvert.EncodeLocalName(string.IsNullOrEmpty(n) ? "_" : n)).ToArray();
			return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<DATA>\r\n";
		}

		protected override void AppendRow(StringBuilder sb, object[] values, DataColumn[] cols)
		{
			sb.Append("<ROW>");
			for (int i = 0; i < values.Length; i++)
			{
				if (values[i] == null)
					continue;
				sb.Append('<').Append(_elementNames[i]).Append('>')
					.Append(Escape(CellText.ToText(values[i])))
					.Append("</").Append(_elementNames[i]).Append('>');
			}
			sb.Append("</ROW>\r\n");
		}

		/// <summary>
		/// An &lt;ERROR&gt; element after the rows.
		/// </summary>
		internal override void WriteError(string message) => Output.Write("<ERROR>" + Escape(message) + "</ERROR>\r\n");

		protected override string Footer() => "</DATA>\r\n";

		/// <summary>
		/// Characters XML 1.0 cannot hold are dropped.
		/// </summary>
		private static string Escape(string s)
		{
			var clean = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
				{
					clean.Append(c).Append(s[++i]);
				}
				else if (XmlConvert.IsXmlChar(c))
				{
					clean.Append(c);
				}
			}
			return System.Security.SecurityElement.Escape(clean.ToString());
		}
	}
}
