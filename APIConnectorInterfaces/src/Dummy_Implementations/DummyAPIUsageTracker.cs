#if !LIGHTWEIGHT_DLL
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;
using System.Collections.Generic;

namespace APIConnectorInterfaces.Dummy_Implementations
{
    public class DummyAPIUsageTracker : IAPIUsageTracker, ILogReader
    {
        public enum eLoggingMode { DebugWriteline, ConsoleWriteline }

        public readonly IList<string> Logs = new List<string>();

        private readonly string _userId;
        private readonly string _providerName;
        private readonly Action<string> _writeLine;

        public DummyAPIUsageTracker(string userId, string providerName, eLoggingMode mode)
        {
            Func<string> now = () => DateTime.UtcNow.EXT_ToStringInvariant(CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING);

            switch (mode)
            {
                case eLoggingMode.ConsoleWriteline:
                    _writeLine = s => Console.WriteLine($"{now()} DummyAPIUsageTracker: {s}");
                    break;

                default:
                    _writeLine = s => System.Diagnostics.Debug.WriteLine($"{now()} DummyAPIUsageTracker: {s}");
                    break;
            }
            _userId = userId;
            _providerName = providerName;
        }

        public DummyAPIUsageTracker() : this("NotSet", "NotSet", eLoggingMode.DebugWriteline)
        {
        }

        public void TrackAPICall(DateTime start, TrackingInfo trackingInfo)
        {
            string text = null;
            var end = DateTime.UtcNow;
            var d = (end - start.ToUniversalTime()).TotalMilliseconds;
            text = $"{end.EXT_ToStringInvariant(CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING)}\t{(int)d}\t{_userId}\t{_providerName}";

            if (trackingInfo != null)
            {
                foreach (var x in trackingInfo)
                {
                    text += "\t" + x;
                }
            }
            _writeLine(text);
            Logs.Add(text);
        }

        #region ILogReader

        #region Test_Only

        public IEnumerable<LogFile> GetIDs()
        {
            _writeLine($"GetIDs() called - returning empty list.");
            return new List<LogFile>();
        }

        public string GetContents(string id)
        {
            _writeLine($"GetContents({id}) called - returning null.");
            return null;
        }

        public void Delete(string id)
        {
            _writeLine($"Delete({id}) called");
        }

        #endregion Test_Only

        #endregion ILogReader
    }
}
#endif
