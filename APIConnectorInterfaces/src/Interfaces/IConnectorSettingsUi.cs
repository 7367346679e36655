/*
 * Declares an analytics sink that is configured with a session id, records data-request,
 * table-load, global and error events, and flushes what remains, plus the global event kinds.
 */
namespace APIConnectorInterfaces.Interfaces
{
    public interface IAnalyticsSink
    {
        void Configure(string sessionId);
        void LogDataRequestEvent(string providerName, string category, string label);
        void LogDataRequestTableLoad(string providerName, string tableName, string extraInfo);
        void LogGlobalEvent(eEvents evt);
        void LogError(string msg);
        void FlushRemaining();
    }



    public enum eEvents
    {
        Started,
        LicInstalled,
        ServerSideError,
        DownloadConnector,
        DownloadUpdate,
        DownloadSettings,
        TableUsage,
        Error,
        /// <summary>
        /// These aliases share the values of TableUsage and Error, so they compare equal to them.
        /// </summary>
        USAGE_TABLEREQUEST = TableUsage,
        EXCEPTION = Error
    }



}
