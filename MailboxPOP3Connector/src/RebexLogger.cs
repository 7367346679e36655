/*
 * Forwards log messages from the Rebex library to the injected ILogger as trace entries, so Rebex
 * diagnostics appear alongside the connector's own log.
 */
using System;
using Rebex;
using Rebex.Mail;
using Rebex.Net;
using Rebex.Security.Certificates;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace MailboxPOP3Connector
{
    /// <summary>
    /// custom <see cref="Rebex.ILogWriter"/> to redirect Rebex debugging messages into QWC log
    /// </summary>
    class RebexLogger : ILogWriter
    {
        private readonly ILogger _logger;

        public RebexLogger(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Level is only stored here; neither Write overload checks it, so any message Rebex passes
        /// in is logged at trace level.
        /// </summary>
        LogLevel ILogWriter.Level { get; set; }

        /// <summary>
        /// Each message becomes one trace entry, with the Rebex level, source type, object id and
        /// area attached under "rebex_" keys.
        /// </summary>
        void ILogWriter.Write(LogLevel level, Type objectType, int objectId, string area, string message)
        {
            _logger.Trace(this, "RebexLogger(1): " + message,
                AdditionalInfo.FromKeyValuePairArray("rebex_level", level, "rebex_objectType", objectType, "rebex_objectId", objectId, "rebex_area", area));
        }

        /// <summary>
        /// Logs the same text and metadata as the other overload; the "(2)" prefix shows which
        /// overload wrote the entry.
        /// </summary>
        void ILogWriter.Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length)
        {
            _logger.Trace(this, "RebexLogger(2): " + message,
               AdditionalInfo.FromKeyValuePairArray("rebex_level", level, "rebex_objectType", objectType, "rebex_objectId", objectId, "rebex_area", area));
        }
    }
}
