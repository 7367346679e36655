namespace APIConnectorWeb.Services.Analytics
{
    using System;
    using System.Net;
    using System.Threading.Tasks;

    using APIConnectorEngine.Dalnebex;

    using APIConnectorWeb.Interfaces;

    using APIConnectorInterfaces.Exceptions;
    using APIConnectorInterfaces.Helpers;
    using APIConnectorInterfaces.Interfaces;

    public class GoogleAnalyticsAnalyticsSink : IAnalyticsSink, IAnalyticsProvider
    {
        /// <summary>
        /// Equality is by the hash of the joined fields, so two different requests with colliding
        /// hashes count as equal.
        /// </summary>
        private class Req
        {
            public eEvents        Type;
            public string         ExtraParameter;
            public string         Connector;
            public string         Table;
            public string         Category;
            public string         Label;
            public override int GetHashCode()
            {
                return (Type + "_" + Connector + "_" + Table + "_" + ExtraParameter + "_" + Category + "_" + Label).GetHashCode();
            }
            public override bool Equals(object obj)
            {
                // Throws InvalidCastException if obj is not a Req.
                return ((Req) obj).GetHashCode() == GetHashCode();
            }
        }

        private readonly string _gaid;

        private string _session = "";

        private readonly object _uploadLock = new object();

        private string _uid = "not-set";
        private string _ip = "not-set";
        private readonly string _userId;
        private const string TRACKING_VERSION = "1.4";
        private static readonly string ENGINE_VERSION;

        private readonly string _userNameHashURLEncoded = "not-set";

        private readonly WebClient _webClient = new WebClient();

        private readonly string _deployment;

        static GoogleAnalyticsAnalyticsSink()
        {
            ENGINE_VERSION = GeneralHelpers.GetEngineVersion().ToString();
        }

        public GoogleAnalyticsAnalyticsSink(string gaid, string deployment)
        {
            _gaid = gaid;
            _deployment = deployment;
            _webClient.Proxy = Web.GetProxy();
        }

        /// <summary>
        /// Only instances built with a non-empty userId may log data requests; the other
        /// constructor leaves the user hash at "not-set".
        /// </summary>
        public GoogleAnalyticsAnalyticsSink(string gaid, string deployment, string userId) // userId parameter causes this to be a user specific instance - quite confusing!
        {
            _gaid = gaid;
            _userId = userId;
            _deployment = deployment;
            _webClient.Proxy = Web.GetProxy();

            if (!string.IsNullOrEmpty(_userId))
            {
                // Can't send username in clear URL - use hash - but make sure it is URL friendly by converting `+=/ to less ugly stuff if needed
                _userNameHashURLEncoded = Web.UrlEncode(Security.Hash(_userId));
            }
        }

        internal void SetIP(string ip)
        {
            this._ip = ip;
        }

        public void FlushRemaining()
        {
        }

        public void Configure(string sessionId)
        {
            _session = sessionId;
        }

        private void sendAsynchronously(string parameters)
        {
            // The special GAID "ignore" turns sending off entirely.
            if (_gaid == "ignore") // dev builds
            {
                return;
            }
#pragma warning disable 4014
            // Fire and forget: failures are swallowed and no caller waits for the upload.
            Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // WebClient does not support concurrent operations, so uploads through the
                        // shared client are serialised.
                        lock (_uploadLock)
                        {
                            _webClient.UploadString(@"http://www.google-analytics.com/collect", "POST", parameters);
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
#pragma warning restore 4014

        }

        /// <summary>
        /// Despite the name, this sends asynchronously like every other event.
        /// </summary>
        public void SendEventSync(string category, string label = "", string action = "")
        {
            String sb = getCommonParams(category, "");
            sb += "&el=" + label;
            sb += "&ea=" + action;
            sendAsynchronously(sb);
        }

        private string getCommonParams(string category, string customDimensionEventName)
        {
            // Values are appended without URL encoding except the user hash, so '&' or '=' in a
            // category or label corrupts the query.
            string sb = "v=1&tid=" + _gaid + "&cid=" + _uid + "&t=event&ec=" + category;

            if (!string.IsNullOrEmpty(customDimensionEventName))// if not specified won't be uploaded -essential to manage total number of dimensions
                sb += "&cd1=" + customDimensionEventName;

            // A new GUID per event makes every hit distinct.
            sb += "&cm3=" + Guid.NewGuid();

            sb += "&cm7=" + _session; // used to be&cd3 but only had access to 10 custom dimensions, use 10 custom metrics instead
            sb += "&cm9=" + TRACKING_VERSION;
            sb += "&cm10=" + ENGINE_VERSION; // build version independent of tracking version
            sb += "&cm11=" + _deployment;

            // z is a cache buster, new for every request.
            sb += "&z=" + Guid.NewGuid();

            string isUserReportable = "false";

            sb += "&cm6=" + isUserReportable;

            sb += "&cm5=" + _userNameHashURLEncoded;

            sb += "&sc=start"; // start session on every event - make it count rather than measure time

            sb += "&cd4=" + _ip;

            return sb;
        }

        private void send(Req key)
        {
            string cd = getCommonParams(key.Type + key.Category, key.Type.ToString());

            // Only table-request events carry a value, label, connector and table; other events
            // send the common parameters alone.
            if (key.Type == eEvents.USAGE_TABLEREQUEST)
            {
                // Set count value to 1 to allow user. to be aggregated by addition in reporting app - suggested by GA support, this does compromise sampling calculations but it is an acceptable compromise
                int v = 1;
                cd += "&ev=" + v;

                if (string.IsNullOrEmpty(key.Label))
                {
                    cd += "&el=" + key.Connector;
                }
                else
                {
                    cd += "&el=" + key.Label; // description - this is what is surfaced in the real-time inspector and in the standard reporting
                }
                cd += "&cd2=" + key.Connector; // search filter - only key for aggregation in reporting apps
                cd += "&cd8=" + key.Table; // search filter - only key for aggregation in reporting apps

                cd += "&cm1=" + v;
                cd += "&ea=" + key.Table;
            }
            sendAsynchronously(cd);
        }

        // exposed for the benefit of the HC Connectors
        public void LogDataRequestEvent(string providerName, string category, string label)
        {
            if (string.IsNullOrEmpty(_userId))
            {
                throw new QwcException("This is a non user specific instance and should not be used for LogDataRequestEvent.");
            }

            send(new Req {Type = eEvents.USAGE_TABLEREQUEST, Connector = providerName, Category = category, Label = label, ExtraParameter = "usage=" + providerName + "_" + category + "_" + label});
        }

        public void LogDataRequestTableLoad(string providerName, string tableName, string extraInfo)
        {
            if (string.IsNullOrEmpty(_userId))
            {
                throw new QwcException("This is a non user specific instance and should not be used for LogDataRequestTableLoad.");
            }

            // Comparison is case-insensitive because the provider name is lower-cased first.
            string pn = providerName.ToLower();

            if(pn.Contains("googlespreadsheetsconnector") || pn.Contains("mongodbconnector") || pn.Contains("odataconnector")) // table names can contain PII - they are user specified for these connectors 
            {
                tableName = "NA";
            }
            
            string usage = providerName + "_" + tableName;

            if(!string.IsNullOrEmpty(extraInfo))
            {
                usage += ":" + extraInfo;
            }

            send(new Req { Type = eEvents.USAGE_TABLEREQUEST, Connector = providerName, Table = tableName, ExtraParameter = "usage=" + usage });
        }

        public void LogGlobalEvent(eEvents evt)
        {
            send(new Req {Type = evt, ExtraParameter = ""});
        }

        public void LogError(string msg)
        {
            // Messages over 100 characters are cut to 99, for example 150 characters become 99.
            if (msg.Length > 100)
            {
                msg = msg.Substring(0, 99);
            }

            send(new Req { Type = eEvents.EXCEPTION, ExtraParameter = "error=" + msg });
        }

        public void Navigation(string navigateTo)
        {
            SendEventSync("Navigation", "", navigateTo);
        }

        public void Action(string actionName)
        {
            SendEventSync("Action", "", actionName);
        }

        public void Error(IGeneralMessage message)
        {
            SendEventSync("Error", message.GetMessage());
        }
    }
}
