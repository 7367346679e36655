/*
 * Wraps one HttpListener request and response behind IWebRequestAndResponse. Request facts are
 * read live from the listener request. Each write goes to the response output stream and is
 * flushed immediately, so rows reach the caller as they are produced. The caller sets headers,
 * status and content type, then writes, then calls FlushAndCloseOutputStream once to end the
 * response.
 */
using System.IO;
using System.Net;
using System.Text;
using APIConnectorInterfaces.Interfaces;

namespace APIConnectorWeb.Nancy.Modules
{
    /// <summary>
    /// Adapts the listener's own request and response to IWebRequestAndResponse, so a table
    /// request streams its rows straight to the caller instead of through a Nancy response.
    /// </summary>
    internal class HttpListenerRequestAndResponse : IWebRequestAndResponse
    {
        private readonly HttpListenerRequest _request;
        private readonly HttpListenerResponse _response;
        private int _writeCountForDebugging;

        internal HttpListenerRequestAndResponse(HttpListenerRequest request, HttpListenerResponse response)
        {
            _request = request;
            _response = response;
            // Starts at 200; a caller can change it through StatusCode, but only before the first
            // write, which sends the headers.
            _response.StatusCode = 200;
        }

        public Stream GetResponseStream
        {
            get { return _response.OutputStream; }
        }

        /// <summary>
        /// Headers must be added before the first write.
        /// </summary>
        public void AddCustomResponseHeader(string name, string val)
        {
            _response.AddHeader(name, val);
        }

        public void FlushAndCloseOutputStream()
        {
            _response.OutputStream.Flush();
            // Close ends the response, so nothing can be written after this call.
            _response.Close();
        }

        public string ContentType
        {
            get { return _response.ContentType; }
            set { _response.ContentType = value; }
        }

        public string Query
        {
            get { return _request.Url.Query; }
        }

        public int StatusCode
        {
            get { return _response.StatusCode; }
            set { _response.StatusCode = value; }
        }

        public string Url
        {
            get { return _request.Url.ToString(); }
        }

        public string UserAgent
        {
            get { return _request.UserAgent; }
        }

        public string UserHostAddress
        {
            // A missing remote endpoint gives null rather than an exception.
            get { return _request.RemoteEndPoint?.Address.ToString(); }
        }

        public void WriteData(byte[] data)
        {
            // Returning early means an empty array is neither flushed nor counted.
            if (data.Length == 0)
            {
                // Ignore empty writes, as with the Nancy adapter.
                return;
            }

            _response.OutputStream.Write(data, 0, data.Length);
            // Flushing after every chunk sends it at once instead of holding it in a buffer.
            _response.OutputStream.Flush();
            _writeCountForDebugging++;
        }

        public void WriteString(string data)
        {
            // An empty string encodes to zero bytes, which WriteData skips.
            WriteData(Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// Counts only non-empty writes, e.g. writing "a", "" and "b" gives 2.
        /// </summary>
        public int WriteCount { get { return _writeCountForDebugging; } }
    }
}
