/*
 * Logging contract with one method per level, each taking a sender, a message and optional extra
 * information, plus storage for the latest error message rendered as HTML.
 */
using System;

namespace APIConnectorInterfaces.Interfaces.Connector_Services
{
    public interface ILogger
    {
        void SaveLatestErrorMessageAsHtml(string contents);

        string GetLatestErrorMessageAsHtml();

        void LogToTestOnly(object sender, string msg);

        void Trace(object sender, string msg, AdditionalInfo additionalInfo = null);

        void Warn(object sender, Exception e, string msg, AdditionalInfo additionalInfo = null);

        void Warn(object sender, string msg, AdditionalInfo additionalInfo = null);

        void Info(object sender, string msg, AdditionalInfo additionalInfo = null);

        void Error(object sender, Exception excp, string msg, AdditionalInfo additionalInfo = null);

        /// <summary>
        /// DummyLogger compares this with each call's level and ignores calls below it.
        /// </summary>
        eLogLevel Level { get; }
    }
}
