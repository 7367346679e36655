/*
 * Wraps one web request and its response. On the request side it exposes the query, URL, client
 * address and user agent. On the response side it sets status, content type and headers, writes
 * strings or bytes, keeps a write count and ends with a flush and close.
 */
using System.IO;

namespace APIConnectorInterfaces.Interfaces
{
    public interface IWebRequestAndResponse
    {
        int WriteCount { get; }
        void WriteString(string data);

        void WriteData(byte[] data);

        Stream GetResponseStream { get; }

        void FlushAndCloseOutputStream();

        void AddCustomResponseHeader(string name, string val);

        string ContentType { get; set; }

        int StatusCode { get; set; }

        string Query { get; }

        string UserHostAddress { get; }

        string Url { get; }

        string UserAgent { get; }
    }
}
