/*
 * Forwards log output from the Rebex library into the connector's own logger as Trace entries,
 * attaching the Rebex level, source type, object id and area as key/value additional info. Both
 * Write overloads use the logger stored by the constructor.
 */
using System;


namespace MailboxIMAPConnector
{
    /// <summary>
    /// Provides logging ability for internal Rebex logging
    /// </summary>
    class RebexLogger : Rebex.ILogWriter
    {
        private readonly APIConnectorInterfaces.Interfaces.Connector_Services.ILogger _logger;

        public RebexLogger(APIConnectorInterfaces.Interfaces.Connector_Services.ILogger logger)
        {
            _logger = logger;
        }
        /// <summary>
        /// The Write methods here never read this value; they forward every message at Trace.
        /// </summary>
        Rebex.LogLevel Rebex.ILogWriter.Level { get; set; }

        void Rebex.ILogWriter.Write(Rebex.LogLevel level, Type objectType, int objectId, string area, string message)
        {
            this._logger.Trace(this, $"RebexLogger(1): {message}", APIConnectorInterfaces.AdditionalInfo.FromKeyValuePairArray(
                "rebex_level", level,
                "rebex_objectType", objectType,
                "rebex_objectId", objectId,
                "rebex_area", area
                ));
        }

        /// <summary>
        /// This overload logs only the message and metadata, leaving buffer, offset and length out,
        /// and tags the text "(2)" to tell it apart from the other overload.
        /// </summary>
        void Rebex.ILogWriter.Write(Rebex.LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length)
        {
            this._logger.Trace(this, $"RebexLogger(2): {message}", APIConnectorInterfaces.AdditionalInfo.FromKeyValuePairArray(
                "rebex_level", level,
                "rebex_objectType", objectType,
                "rebex_objectId", objectId,
                "rebex_area", area
                ));
        }
    }
}
