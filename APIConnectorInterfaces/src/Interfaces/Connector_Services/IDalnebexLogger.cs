/*
 * Logger that takes a sender object and a message at trace, info, warn or error level, with
 * optional AdditionalInfo, and with an exception for warn and error. It also stores and returns
 * the latest error message as HTML and exposes its current Level.
 */
using System;

namespace APIConnectorInterfaces.Interfaces.Connector_Services
{
    public interface IDalnebexLogger
    {
        void SaveLatestErrorMessageAsHtml(string contents);
        string GetLatestErrorMessageAsHtml();

        void LogToTestOnly(object sender, string msg);
        void Trace(object sender, string msg, AdditionalInfo additionalInfo = null);
        void Warn(object sender, Exception e, string msg, AdditionalInfo additionalInfo = null);
        void Warn(object sender, string msg, AdditionalInfo additionalInfo = null);
        void Info(object sender, string msg, AdditionalInfo additionalInfo = null);
        void Error(object sender, Exception excp, string msg, AdditionalInfo additionalInfo = null);

        eLogLevel Level { get;  }
    }
}
