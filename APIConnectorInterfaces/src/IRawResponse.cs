/*
 * Exposes a response body as a stream that Dispose releases.
 */
using System.IO;

namespace APIConnectorInterfaces
{
    public interface IRawResponse : System.IDisposable
    {
        Stream GetStream();
    }
}
