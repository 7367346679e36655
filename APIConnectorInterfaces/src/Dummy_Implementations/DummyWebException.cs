/*
 * Builds a WebException with status UnknownError that wraps a DummyWebResponse holding the given
 * body, status code and content type, so error-handling code can read a failed response without a
 * network call.
 */
using System.Collections.Generic;
using System.Net;

namespace APIConnectorInterfaces.Dummy_Implementations
{
    public class DummyWebException : WebException
    {
        public DummyWebException(string errorMsg, string responseBody, int statusCode, string contentType = "application/json;charset=utf-8")
         : base(errorMsg, null, WebExceptionStatus.UnknownError, new DummyWebResponse(responseBody)
         {
             StatusCode = (HttpStatusCode)statusCode,
             ContentType = contentType,
         })
        {

        }

        public IEnumerable<KeyValuePair<string, string>> Headers;
    }
}
