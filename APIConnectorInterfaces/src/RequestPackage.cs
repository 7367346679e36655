using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using APIConnectorInterfaces.GrpcSupport;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Tables_and_Data;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// One request for a table: which table, in which environment, the query parameters, and the
    /// writer and progress the connector reports to.
    /// </summary>
    public class RequestPackage
    {
        /// <summary>
        /// Forms of raw XML a connector can hand over with WriteRAW.
        /// </summary>
        public enum eCommonRawForm
        {
            ElementsAsRowsAndColumns,
            xml
        }

        public string TableName { get; set; }
        public eEnvironment Environment { get; }
        public bool IsRunningInSense { get; }
        public ITableWriter TableWriter { get; }
        public IProgress Progress { get; }
        public AdditionalRequestInfo AdditionalRequestInfo { get; }

        /// <summary>
        /// The request's query string parameters; parameters read their values from here.
        /// </summary>
        public NameValueCollection QueryParams { get; set; } = new NameValueCollection();

        public RequestPackage(string tableName, eEnvironment environment, bool isRunningInSense, ITableWriter tableWriter, IProgress progress, AdditionalRequestInfo additionalRequestInfo)
        {
            TableName = tableName;
            Environment = environment;
            IsRunningInSense = isRunningInSense;
            TableWriter = tableWriter;
            Progress = progress;
            AdditionalRequestInfo = additionalRequestInfo ?? new AdditionalRequestInfo(null);
        }

        public bool TableNameIsOneOf(params string[] tableNames) => tableNames.Contains(TableName);

        /// <summary>
        /// Writes one part of the table; a table may be written in several parts.
        /// </summary>
        public bool Write(DataTable dt) => TableWriter.WriteTable(dt);

        /// <summary>
        /// Writes the whole table at once.
        /// </summary>
        public bool WriteSingle(DataTable dt) => TableWriter.WriteTable(dt, AdditionalWriteTableInfo.SingleTable);

        public bool WriteRaw(string text) => WriteRawValue(text, "text/plain", false);

        public bool WriteRaw(string text, string mimeType, bool isTruncated = false) => WriteRawValue(text, mimeType, isTruncated);

        public bool WriteRaw(byte[] bytes, string mimeType) => WriteRawValue(bytes, mimeType, false);

        /// <summary>
        /// Hands the host a handler that takes the bytes the host streams to it.
        /// </summary>
        public bool WriteRaw(IGrpcUploadHandler uploadHandler, string mimeType) => WriteRawValue(uploadHandler, mimeType, false);

        /// <summary>
        /// The response is copied to the output when the host writes it, then disposed.
        /// </summary>
        public bool WriteRaw(IRawResponse response, string mimeType)
        {
            return WriteRawValue(new Action<Stream>(output =>
            {
                using (response)
                using (var input = response.GetStream())
                    input.CopyTo(output);
            }), mimeType, false);
        }

        public bool WriteRaw(Action<Stream> writeToOutput) => WriteRawValue(writeToOutput, "application/octet-stream", false);

        public bool WriteRawXml(string xml) => WriteRawValue(xml, "text/xml", false);

        public bool WriteRAW(byte[] bytes, string mimeType) => WriteRaw(bytes, mimeType);

        public bool WriteRAW(string text, string mimeType, bool isTruncated) => WriteRaw(text, mimeType, isTruncated);

        public bool WriteRAW(string xml, eCommonRawForm form, bool isTruncated = false) => WriteRawValue(xml, "text/xml", isTruncated);

        /// <summary>
        /// Reads the whole body, so it can be previewed, and writes it as bytes.
        /// </summary>
        public bool WriteRawStream(WebResponse response)
        {
            using (response)
            using (var input = response.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                input.CopyTo(buffer);
                return WriteRaw(buffer.ToArray(), response.ContentType);
            }
        }

        /// <summary>
        /// Streams the body to the output when the host writes it, without reading it first.
        /// </summary>
        public bool WriteRawStreamNoPreview(WebResponse response)
        {
            return WriteRawValue(new Action<Stream>(output =>
            {
                using (response)
                using (var input = response.GetResponseStream())
                    input.CopyTo(output);
            }), response.ContentType, false);
        }

        /// <summary>
        /// Raw output whose content is not read here (a preview of binary content): an empty body, marked truncated.
        /// </summary>
        public bool WriteRawStreamNoPreview() => WriteRawValue(new byte[0], "application/octet-stream", true);

        private bool WriteRawValue(object value, string mimeType, bool isTruncated)
        {
            var dt = new DataTable();
            dt.Columns.Add(CONSTS.RAW_Table_Column_Name, typeof(object));
            dt.Rows.Add(value);
            dt.EXT_SetIsRaw();
            dt.EXT_SetRawDataMimeType(mimeType);
            if (isTruncated)
                dt.EXT_SetRawDataIsTruncated();
            return TableWriter.WriteTable(dt);
        }
    }

    /// <summary>
    /// Who asked for the request and how: the source, the caller's address, and for batched
    /// requests the arguments of each row.
    /// </summary>
    public class AdditionalRequestInfo
    {
        public string Source { get; }
        public eRequestType RequestType { get; set; } = eRequestType.Single;
        public string UserHostAddress { get; set; }

        /// <summary>
        /// One set of parameter values per row of a batched request, each with its rowKey.
        /// </summary>
        public IList<NameValueCollection> BatchedArgs { get; set; } = new List<NameValueCollection>();

        public AdditionalRequestInfo(string source)
        {
            Source = source;
        }

        public List<T> ConvertBatchedArgsToList<T>(Func<NameValueCollection, T> convert)
        {
            return BatchedArgs.Select(convert).ToList();
        }
    }
}
