/*
 * Web response served from a fixed string body, with a settable content type and status code.
 */
using System.IO;
using System.Net;
using System.Text;

namespace APIConnectorInterfaces.Dummy_Implementations
{
    public class DummyWebResponse : WebResponse
    {
        private readonly string _body;

        public DummyWebResponse(string body)
        {
            _body = body;
        }

        public override WebHeaderCollection Headers => new WebHeaderCollection();

        public override string ContentType { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Each call returns a new UTF-8 stream over the body, so the body can be read more than
        /// once; a null body gives a null stream.
        /// </summary>
        public override Stream GetResponseStream()
        {
            if (_body == null)
            {
                return null;
            }
            return new MemoryStream(Encoding.UTF8.GetBytes(_body));
        }
    }
}
