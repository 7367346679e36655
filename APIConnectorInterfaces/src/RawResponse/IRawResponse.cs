/*
 * A disposable raw response that hands out its content as a stream.
 */
using System;
using System.IO;

namespace APIConnectorInterfaces.RawResponse
{
    public interface IRawResponse : IDisposable
    {
        Stream GetStream();
    }
}
