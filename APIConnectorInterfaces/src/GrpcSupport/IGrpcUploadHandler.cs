/*
 * Contract for pushing an upload as a series of byte buffers, then signalling completion.
 */
namespace APIConnectorInterfaces.GrpcSupport
{
    public interface IGrpcUploadHandler
    {
        bool WriteByteRange(byte[] buffer);
        void Complete();
    }
}
