using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces;

namespace APIConnectorEngine.Dalnebex.WebServer
{
	/// <summary>
	/// The response body as it is written: the content type and the OnBeforeFirstWrite hook go out
	/// once, before the first byte.
	/// </summary>
	internal class ResponseOutput
	{
		private static readonly Encoding Utf8 = new UTF8Encoding(false);

		private readonly IWebRequestAndResponse _req;
		private readonly AdditionalProcessHttpRequestCfg _cfg;

		internal ResponseOutput(IWebRequestAndResponse req, AdditionalProcessHttpRequestCfg cfg)
		{
			_req = req;
			_cfg = cfg;
		}

		/// <summary>
		/// True once the headers are committed; the status code can no longer change.
		/// </summary>
		internal bool Started { get; private set; }

		internal void Begin(string contentType)
		{
			if (Started)
				return;
			Started = true;
			_req.ContentType = contentType;
			_cfg?.OnBeforeFirstWrite?.Invoke(_req);
		}

		internal void Write(string text)
		{
			if (!string.IsNullOrEmpty(text))
				Write(Utf8.GetBytes(text));
		}

		internal void Write(byte[] bytes)
		{
			if (bytes != null && bytes.Length > 0)
				_req.WriteData(bytes);
		}

		internal void Write(Action<Stream> writeToOutput)
		{
			var stream = _req.GetResponseStream;
			writeToOutput(stream);
			stream.Flush();
		}
	}

	/// <summary>
	/// Writes the tables of one response in one format: Start with the first table, Write for
	/// each table (the first included), then Finish, or WriteError and Finish after a failure.
	/// </summary>
	internal abstract class FormatWriter
	{
		protected ResponseOutput Output { get; private set; }

		internal void Attach(ResponseOutput output) => Output = output;

		internal abstract string ContentType { get; }

		internal abstract void Start(string tableName, DataTable first);

		internal abstract void Write(DataTable dt);

		internal abstract void Finish();

		/// <summary>
		/// Appends an error after rows went out; formats that cannot carry one write nothing.
		/// </summary>
		internal virtual void WriteError(string message) { }
	}

	/// <summary>
	/// A format of rows and columns. The first table's columns give the layout; later parts are
	/// matched to it by column name, and a column a part lacks is null.
	/// </summary>
	internal abstract class TabularFormatWriter : FormatWriter
	{
		private string[] _sourceNames = new string[0];

		protected string[] ColumnNames { get; private set; } = new string[0];

		/// <summary>
		/// The first table's column names as written, for matching later parts.
		/// </summary>
		protected string[] SourceNames => _sourceNames;

		protected string TableName { get; private set; }

		internal override void Start(string tableName, DataTable first)
		{
			TableName = tableName;
			var source = new List<string>();
			var names = new List<string>();
			if (first != null)
			{
				foreach (DataColumn c in first.Columns)
				{
					source.Add(c.ColumnName);
					names.Add(APIConnectorInterfaces.Helpers.Helpers.EnsureColNameQlikCompatible(c.ColumnName));
				}
			}
			_sourceNames = source.ToArray();
			ColumnNames = names.ToArray();
			Output.Begin(ContentType);
			Output.Write(Header());
		}

		internal override void Write(DataTable dt)
		{
			var cols = new DataColumn[_sourceNames.Length];
			for (int i = 0; i < cols.Length; i++)
			{
				int index = dt.Columns.IndexOf(_sourceNames[i]);
				cols[i] = index < 0 ? null : dt.Columns[index];
			}
			var sb = new StringBuilder();
			var values = new object[cols.Length];
			foreach (DataRow row in dt.Rows)
			{
				if (row.RowState == DataRowState.Deleted)
					continue;
				for (int i = 0; i < cols.Length; i++)
					values[i] = cols[i] == null ? null : CellText.Normalise(row[cols[i]]);
				AppendRow(sb, values, cols);
			}
			Output.Write(sb.ToString());
		}

		internal override void Finish() => Output.Write(Footer());

		protected abstract string Header();

		/// <summary>
		/// values holds null for a missing or null cell; cols holds null for a column the part lacks.
		/// </summary>
		protected abstract void AppendRow(StringBuilder sb, object[] values, DataColumn[] cols);

		protected virtual string Footer() => "";
	}

	/// <summary>
	/// Cell values as text: invariant culture, dates as CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING,
	/// bytes as base64.
	/// </summary>
	internal static class CellText
	{
		/// <summary>
		/// DBNull becomes null; an Action&lt;Stream&gt; (a raw cell in a tabular format) is run and its
		/// output read as UTF-8 text.
		/// </summary>
		internal static object Normalise(object value)
		{
			if (value == null || value is DBNull)
				return null;
			if (value is Action<Stream> writeToOutput)
			{
				using (var ms = new MemoryStream())
				{
					writeToOutput(ms);
					return Encoding.UTF8.GetString(ms.ToArray());
				}
			}
			return value;
		}

		internal static string ToText(object value)
		{
			switch (value)
			{
				case null:
					return null;
				case string s:
					return s;
				case DateTime d:
					return d.ToString(CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING, CultureInfo.InvariantCulture);
				case DateTimeOffset o:
					return o.ToString(CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING, CultureInfo.InvariantCulture);
				case byte[] b:
					return Convert.ToBase64String(b);
				case IFormattable f:
					return f.ToString(null, CultureInfo.InvariantCulture);
				default:
					return value.ToString();
			}
		}
	}
}
