/*
 * Adapts two caller-supplied delegates to IGrpcUploadHandler. Each WriteByteRange call passes its
 * buffer to the write delegate and returns that delegate's bool unchanged, and Complete runs the
 * completion delegate; the class keeps no state of its own between calls.
 */
using System;
using APIConnectorInterfaces.GrpcSupport;

namespace APIConnectorInterfaces.GrpcSupport
{
    public class GrpcUploadHandler : IGrpcUploadHandler
    {
        private readonly Func<byte[], bool> _writeByteRangeAction;
        private readonly Action _completeAction;

        public GrpcUploadHandler(Func<byte[], bool> writeByteRangeAction, Action completeAction)
        {
            _writeByteRangeAction = writeByteRangeAction;
            _completeAction = completeAction;
        }

        public bool WriteByteRange(byte[] buffer)
        {
            return _writeByteRangeAction.Invoke(buffer);
        }

        public void Complete()
        {
            _completeAction.Invoke();
        }
    }
}
