#if !LIGHTWEIGHT_DLL
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.XML_Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace APIConnectorInterfaces.Dummy_Implementations
{
    public class DummyLogger : ILogger
    {
        public enum eLoggingMode { DebugWriteline, ConsoleAndDebugWriteline }

        public readonly IList<Log> History = new List<Log>();
        private string _latest;

        public eLogLevel Level { get; private set; } = eLogLevel.Trace;
        private readonly Action<string> _logger;

        public DummyLogger(eLoggingMode mode)
        {
            Func<string> now = () => DateTime.UtcNow.EXT_ToStringInvariant(CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING);

            if (mode == eLoggingMode.ConsoleAndDebugWriteline)
            {
                _logger = (str) =>
                {
                    Console.WriteLine($"{now()} DummyLogger: {str}");
                };
            }
            else
            {
                _logger = (str) =>
                {
                };
            }
        }

        public DummyLogger() : this(eLoggingMode.DebugWriteline)
        {
        }

        public DummyLogger(eLogLevel level) : this(eLoggingMode.DebugWriteline)
        {
            Level = level;
        }

        #region ILogger

        public void LogToTestOnly(object sender, string msg)
        {
            _logger($"TEST_ONLY:{sender}-{msg}");
        }

        public void Trace(object sender, string msg, AdditionalInfo additionalInfo)
        {
            if (Level > eLogLevel.Trace)
            {
                return;
            }
            var l = new Log()
            {
                Sender = sender,
                Msg = msg,
                AdditionalInfo = additionalInfo,
                Level = eLogLevel.Trace
            };
            History.Add(l);
            _logger(l.GetSummary(Environment.NewLine));
        }

        public void Warn(object sender, Exception excp, string msg, AdditionalInfo additionalInfo)
        {
            if (Level > eLogLevel.Warn)
            {
                return;
            }
            var l = new Log()
            {
                Exception = excp,
                Sender = sender,
                Msg = msg,
                AdditionalInfo = additionalInfo,
                Level = eLogLevel.Warn
            };
            History.Add(l);
            _logger(l.GetSummary(Environment.NewLine));
        }

        public void Warn(object sender, string msg, AdditionalInfo additionalInfo)
        {
            if (Level > eLogLevel.Warn)
            {
                return;
            }
            var l = new Log()
            {
                Sender = sender,
                Msg = msg,
                AdditionalInfo = additionalInfo,
                Level = eLogLevel.Warn
            };
            History.Add(l);
            _logger(l.GetSummary(Environment.NewLine));
        }

        public void Info(object sender, string msg, AdditionalInfo additionalInfo)
        {
            if (Level > eLogLevel.Info)
            {
                return;
            }
            var l = new Log()
            {
                Sender = sender,
                Msg = msg,
                AdditionalInfo = additionalInfo,
                Level = eLogLevel.Info
            };
            History.Add(l);
            _logger(l.GetSummary(Environment.NewLine));
        }

        public void Error(object sender, Exception excp, string msg, AdditionalInfo additionalInfo)
        {
            if (Level > eLogLevel.Error)
            {
                return;
            }

            var l = new Log()
            {
                Exception = excp,
                Sender = sender,
                Msg = msg,
                AdditionalInfo = additionalInfo,
                Level = eLogLevel.Error
            };
            History.Add(l);
            _logger(l.GetSummary(Environment.NewLine));
        }

        public void SaveLatestErrorMessageAsHtml(string contents)
        {
            _latest = contents;
        }

        public string GetLatestErrorMessageAsHtml()
        {
            return _latest;
        }

        #endregion ILogger

        public class Log
        {
            public eLogLevel Level;
            public Exception Exception;
            public object Sender;
            public string Msg;
            public AdditionalInfo AdditionalInfo;

            public System.Xml.Linq.XElement XMLVersionOfLog
            => XmlLogEntry.GetXmlVersionOfLog(Level, Sender, Msg, Exception, null, AdditionalInfo);

            public string GetSummary(string sep)
            {
                var dict = new Dictionary<string, string>();
                dict["Level"] = Level.ToString();
                if (!string.IsNullOrEmpty(Msg))
                {
                    dict["Message"] = Msg;
                }
                if (Exception != null)
                {
                    dict["Exception"] = Exception.ToString();
                }
                var webEx = HTTP_and_Authorisation.WebExceptionDetails.FindAndParseWebException(Exception);
                if (webEx != null)
                {
                    dict["WebExceptionDetails"] = webEx.GetAsSummaryString(sep, true);
                }
                if (Exception?.InnerException != null)
                {
                    dict["InnerException"] = Exception.InnerException.ToString();
                }

                return dict.Select(kvp => $"{kvp.Key}={kvp.Value}").EXT_Join(sep);
            }

            public System.Xml.Linq.XElement GetXMLVersion()
            => XmlLogEntry.GetXmlVersionOfLog(Level, Sender, Msg, Exception, null, AdditionalInfo);
        }
    }
}
#endif
