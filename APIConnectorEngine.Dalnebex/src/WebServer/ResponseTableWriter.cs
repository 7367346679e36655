using System;
using System.Data;
using System.Text;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Tables_and_Data;

namespace APIConnectorEngine.Dalnebex.WebServer
{
	/// <summary>
	/// The ITableWriter a load URL's connector writes to: each table goes to the response as it
	/// comes. The format is fixed at the first write: a raw table is served raw unless another
	/// format was asked for; a tabular table asked for as raw gets the default format.
	/// </summary>
	internal class ResponseTableWriter : ITableWriter
	{
		private readonly object _lock = new object();
		private readonly IWebRequestAndResponse _req;
		private readonly ResponseOutput _output;
		private readonly string _tableName;
		private readonly eResponseFormat? _requested;
		private readonly eResponseFormat _default;
		private FormatWriter _writer;
		private bool _finished;

		/// <param name="requested">The format parameter, null when absent.</param>
		/// <param name="defaultFormat">The format for a tabular table when none (or raw) was asked for.</param>
		internal ResponseTableWriter(IWebRequestAndResponse req, AdditionalProcessHttpRequestCfg cfg, string tableName, eResponseFormat? requested, eResponseFormat defaultFormat)
		{
			_req = req;
			_output = new ResponseOutput(req, cfg);
			_tableName = tableName;
			_requested = requested;
			_default = defaultFormat == eResponseFormat.Raw ? eResponseFormat.QvxFile : defaultFormat;
		}

		public bool WriteTable(DataTable dt, AdditionalWriteTableInfo x = null)
		{
			if (dt == null)
				return false;
			lock (_lock)
			{
				if (_finished)
					throw new InvalidOperationException("The response has already been finished.");
				if (_writer == null)
					Start(dt);
				_writer.Write(dt);
				return true;
			}
		}

		/// <summary>
		/// Writes the closing part; with no table written it writes an empty table.
		/// </summary>
		internal void Finish()
		{
			lock (_lock)
			{
				if (_finished)
					return;
				if (_writer == null)
					Start(null);
				_finished = true;
				_writer.Finish();
			}
		}

		/// <summary>
		/// Before any output: the status code and the message as plain text. After: the error in
		/// the format's way where it has one, then the closing part.
		/// </summary>
		internal void Fail(int statusCode, string message)
		{
			lock (_lock)
			{
				if (_finished)
					return;
				if (!_output.Started)
				{
					_finished = true;
					_req.StatusCode = statusCode;
					_req.ContentType = "text/plain; charset=utf-8";
					_req.WriteData(new UTF8Encoding(false).GetBytes(message ?? ""));
					return;
				}
				_finished = true;
				_writer.WriteError(message);
				_writer.Finish();
			}
		}

		private void Start(DataTable first)
		{
			_writer = Create(Choose(first != null && first.EXT_GetIsRaw()));
			_writer.Attach(_output);
			_writer.Start(_tableName, first);
		}

		private eResponseFormat Choose(bool isRaw)
		{
			if (_requested == null || _requested == eResponseFormat.Raw)
				return isRaw ? eResponseFormat.Raw : _default;
			return _requested.Value;
		}

		private static FormatWriter Create(eResponseFormat format)
		{
			switch (format)
			{
				case eResponseFormat.TabSeparatedFile: return new TsvFormatWriter();
				case eResponseFormat.CommaSeparatedFile: return new CsvFormatWriter();
				case eResponseFormat.HtmlTable: return new HtmlFormatWriter();
				case eResponseFormat.QvxFile: return new QvxFormatWriter();
				case eResponseFormat.Xml: return new XmlFormatWriter();
				case eResponseFormat.Json: return new JsonFormatWriter();
				default: return new RawFormatWriter();
			}
		}
	}
}
