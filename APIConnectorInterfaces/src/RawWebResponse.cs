/*
 * Wraps a WebResponse as an IRawResponse, taking its response stream at construction and disposing
 * stream then response together.
 */
using System.Net;
using System.IO;

namespace APIConnectorInterfaces
{
    public class RawWebResponse : IRawResponse
    {
        public readonly WebResponse _response;
        public readonly Stream _stream;

        public RawWebResponse(WebResponse response)
        {
            _response = response;
            // The stream is fetched once here, so every GetStream call returns this same instance.
            _stream = response.GetResponseStream();
        }

        public void Dispose()
        {
            _stream.Dispose();
            _response.Dispose();
        }

        public Stream GetStream()
        {
            return _stream;
        }

    }
}
