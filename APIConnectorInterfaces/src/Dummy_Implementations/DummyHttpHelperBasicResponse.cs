using APIConnectorInterfaces.HTTP_and_Authorisation;
using System;
using System.Collections.Generic;
using System.Net;

namespace APIConnectorInterfaces.Dummy_Implementations
{
    public class DummyHttpHelperBasicResponse : IHttpHelperBasicResponse, IDisposable
    {
        public string StringResponse { get; set; }

        public WebResponse Response => throw new NotImplementedException();

        public byte[] ReadBytes()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The encoding argument is ignored, and the result is StringResponse exactly as assigned,
        /// or null if it was never set.
        /// </summary>
        public string ReadString(string encoding = null)
        {
            return StringResponse;
        }

        public IEnumerable<KeyValuePair<string, string>> ResponseHeaders => throw new NotImplementedException();

        public string ResponseHeader(string key)
        {
            throw new NotImplementedException();
        }

        public CookieContainer CookieContainer => throw new NotImplementedException();

        /// <summary>
        /// Defaults to OK, so callers that check the status see success unless a test assigns
        /// another code.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        public void Dispose()
        {
        }
    }
}
