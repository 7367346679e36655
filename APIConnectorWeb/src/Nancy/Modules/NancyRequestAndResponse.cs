/*
 * Adapts a Nancy request and its response stream to IWebRequestAndResponse, so connector code can
 * read the URL, query, user agent and client address and can write its output. Writes go straight
 * to the stream and are flushed at once. Status code, content type and custom headers are only
 * stored here, for the caller that builds the Nancy response to read back afterwards.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using APIConnectorInterfaces.Interfaces;
using Nancy;

namespace APIConnectorWeb.Nancy.Modules
{
    internal class NancyRequestAndResponse : IWebRequestAndResponse
    {
        private readonly Stream _stream;
        /// <summary>
        /// Kept in insertion order, and duplicates are kept, so the same header name added twice
        /// comes back twice from GetCustomHeaders.
        /// </summary>
        private readonly IList<KeyValuePair<string, string>> _customHeaders = new List<KeyValuePair<string, string>>();
        private readonly Request _req;
        private int _writeCountForDebugging;

        internal NancyRequestAndResponse(Stream s, Request req)
        {
            // Defaults to 200 so a handler that never sets a status still reports success.
            StatusCode = 200;
            _stream = s;
            _req = req;
        }

        public Stream GetResponseStream
        {
            get { return _stream; }
        }

        public void AddCustomResponseHeader(string name, string val)
        {
            _customHeaders.Add(new KeyValuePair<string, string>(name, val));
        }

        public IEnumerable<KeyValuePair<string, string>> GetCustomHeaders()
        {
            return _customHeaders;
        }

        public void FlushAndCloseOutputStream()
        {
            //no-op - handled by nancy
        }

        public string ContentType { get; set; }

        public string Query
        {
            get { return _req.Url.Query; }
        }

        public int StatusCode { get; set; }

        public string Url
        {
            get { return _req.Url.ToString(); }
        }

        public string UserAgent
        {
            get
            {
                // Returns the first User-Agent value, or null when the request has no such header.
                return _req.Headers["User-Agent"].FirstOrDefault();
            }
        }

        public string UserHostAddress
        {
            get { return _req.UserHostAddress; }
        }

        public void WriteData(byte[] data)
        {
            if (data.Length == 0)
            {
                //Ignore empty write calls (end-of-stream presumably), as we seem to get many of these, and don't want to spam the trace logs
                return;
            }

            // Each non-empty write is flushed straight away, so partial output reaches the client
            // while the handler is still running.
            _stream.Write(data, 0, data.Length);
            _stream.Flush();
            // Counts only non-empty writes, because zero-length calls return early above;
            // WriteCount exposes this total.
            _writeCountForDebugging++;
        }

        public void WriteString(string data)
        {
            // UTF8.GetBytes emits no byte-order mark, and an empty string gives zero bytes, which
            // WriteData ignores.
            var array = Encoding.UTF8.GetBytes(data);
            WriteData(array);
        }

        public int WriteCount { get { return _writeCountForDebugging; } }
    }
}
