using System;
using System.Data;
using System.IO;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.GrpcSupport;
using APIConnectorInterfaces.Tables_and_Data;

namespace APIConnectorEngine.Dalnebex.WebServer
{
	/// <summary>
	/// Raw tables (RequestPackage.WriteRaw): the CONSTS.RAW_Table_Column_Name cell goes to the
	/// response as it is, a string as UTF-8, a byte[] as is, an Action&lt;Stream&gt; run on the
	/// response stream. The content type is the first table's raw MIME type (a string value gets
	/// "; charset=utf-8" when it names none). Later raw writes are appended.
	/// </summary>
	internal class RawFormatWriter : FormatWriter
	{
		private string _contentType = "application/octet-stream";

		internal override string ContentType => _contentType;

		internal override void Start(string tableName, DataTable first)
		{
			var mime = first?.EXT_GetRawDataMimeType();
			if (string.IsNullOrEmpty(mime))
				mime = "application/octet-stream";
			if (Cell(first) is string && mime.IndexOf("charset", StringComparison.OrdinalIgnoreCase) < 0)
				mime += "; charset=utf-8";
			_contentType = mime;
			Output.Begin(_contentType);
		}

		internal override void Write(DataTable dt)
		{
			if (!dt.EXT_GetIsRaw())
				throw new QwcException("A table was written after raw data; a raw response can hold only raw data.");
			switch (Cell(dt))
			{
				case null:
					return;
				case string s:
					Output.Write(s);
					return;
				case byte[] bytes:
					Output.Write(bytes);
					return;
				case Action<Stream> writeToOutput:
					Output.Write(writeToOutput);
					return;
				case IGrpcUploadHandler _:
					throw new QwcException("An upload handler cannot be served over HTTP.");
				default:
					throw new QwcException("Unexpected raw data of type " + Cell(dt).GetType() + ".");
			}
		}

		internal override void Finish() { }

		private static object Cell(DataTable dt)
		{
			if (dt == null || dt.Rows.Count == 0)
				return null;
			int index = dt.Columns.IndexOf(CONSTS.RAW_Table_Column_Name);
			var value = dt.Rows[0][index < 0 ? 0 : index];
			return value is DBNull ? null : value;
		}
	}
}
