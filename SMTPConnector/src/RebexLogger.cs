/*
 * Bridges Rebex component logging into the connector's ILogger: each Rebex Write call becomes a
 * Trace entry on the injected logger, with Rebex's level, object type, object id and area attached
 * as key-value additional info.
 */
using APIConnectorInterfaces.Interfaces.Connector_Services;
using Rebex;
using System;

namespace SMTPConnector
{
	internal class RebexLogger : ILogWriter
	{ 
        private readonly ILogger _logger;

        public RebexLogger(ILogger logger)
        {
            _logger = logger;
        }

        LogLevel ILogWriter.Level { get; set; } 

#pragma warning disable RC01                            // Blank line after block
        void ILogWriter.Write(LogLevel level, Type objectType, int objectId, string area, string message)
        {
            // Whatever level Rebex passes, the entry is written at Trace, and the original level
            // survives only as the rebex_level value.
            _logger.Trace(this, "RebexLogger(1): " + message, APIConnectorInterfaces.AdditionalInfo.FromKeyValuePairArray(
                "rebex_level", level,
                "rebex_objectType", objectType,
                "rebex_objectId", objectId,
                "rebex_area", area
            )); 
        }

        void ILogWriter.Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length)
        {
            // The (2) prefix marks entries from the buffer overload; only the message and metadata
            // are forwarded, not the bytes of buffer.
            _logger.Trace(this, "RebexLogger(2): " + message, APIConnectorInterfaces.AdditionalInfo.FromKeyValuePairArray(
                "rebex_level", level,
                "rebex_objectType", objectType,
                "rebex_objectId", objectId,
                "rebex_area", area
            )); 
        }
#pragma warning restore RC01                            // Blank line after block
    }
}
