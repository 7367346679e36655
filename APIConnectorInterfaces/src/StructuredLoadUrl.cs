/*
 * Builds the data-load URL for one connector table from a protocol flag, host, port, connector ID,
 * table name, extra query parameters, a response format and an optional access token. The
 * constructor is private, so instances come only from Create. Create copies the settings, takes
 * extra parameters from providers that implement IAdditionalTableConfig, and decides whether a
 * format value is needed. toUrl then writes the parts in a fixed order: host, port, /data,
 * connectorID, table, parameters, appID, format and loadAccessToken. ToBasicUrl returns that as
 * plain text, and ToHTMLUrl wraps each part in span elements for display.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using APIConnectorInterfaces.Exceptions;
using static APIConnectorInterfaces.CONSTS;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// Provides methods to work with a Load Url
    /// </summary>
    public class StructuredLoadUrl
    {
        /// <summary>
        /// What the host should be, from http://host.com:port/data - not include protocol
        /// </summary>
        public string Hostname;
        /// <summary>
        /// true for https
        /// </summary>
        public bool IsSecure;
        /// <summary>
        /// port=6477, http://domain.com:6477/data - not prefixed with a :
        /// </summary>
        public int? Port;
        /// <summary>
        /// in http://domain.com:6477/data?format=CommaSeparatedFile, this would be CommaSeparatedFile - not prefixed with 'format='
        /// </summary>
        public string Format;
        /// <summary>
        /// string array of params, in format: [ 'datetime_from=2012', 'datetime_to=#{ql:Date(today(), 'YYYY')}']
        ///  becomes &datetime_from=2012&datetime_to=2012
        /// </summary>
        private readonly IList<Param> _params = new List<Param>();
        /// <summary>
        /// There are reserved parameters within <see cref="CONSTS"/> :
        /// connectorID, table, appID, format and loadAccessToken
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void AddParam(string name, string value)
        {
            // The name is checked exactly as given, while Create lowercases keys before its own
            // check, so a caller here must already use the reserved spelling for it to be
            // rejected.
            if (RESERVED_PARAMETER_NAMES.Contains(name))
            {
                throw new QwcException(
                    $"You should not add a reserved parameter name to this collection ({name}).");
            }

            _params.Add(new Param(name, value));
        }

        private string portToUseIncludingColon
        {
            get
            {
                // The default port for the protocol is left out, so https with 443 gives "", but
                // http with 443 gives ":443" and https with 8443 gives ":8443".
                if (IsSecure && Port == 443) return "";
                if (!IsSecure && Port == 80) return "";
                return $":{Port}";
            }
        }

        private string protocol
        {
            get { return IsSecure ? "https://" : "http://"; }
        }

        public static StructuredLoadUrl Create(bool isSecure, string hostName, int port,
            string tableName, IAPIConnector provider, bool includeQlikViewAppId,
            eResponseFormat format, string accessToken)
        {
            // A raw response sets IsRaw and, further down, gets no Format value.
            var res = new StructuredLoadUrl {IsRaw = format == eResponseFormat.Raw};
            res.IsSecure = isSecure;
            res.Hostname = hostName;
            res.Port = port;
            res.ConnectorID = provider.ConnectorId;
            res.TableName = tableName;
            res.IncludeAppId = includeQlikViewAppId;
            if (provider is IAdditionalTableConfig)
            {
                var p = (provider as IAdditionalTableConfig).GetQueryStringParameters(tableName);
                if (p != null && p.Count > 0)
                {
                    foreach (string key in p.Keys)
                    {
                        // Keys are lowercased before the reserved check, so "Table" or "FORMAT"
                        // from the provider are skipped quietly instead of making AddParam throw.
                        if (!RESERVED_PARAMETER_NAMES.Contains(key.ToLower()))
                        {
                            res.AddParam(key, p[key]);
                        }
                    }
                }
            }
            // Raw responses skip this block, so Format stays null and no format= parameter is
            // written.
            if (format != eResponseFormat.Raw)
            {
                var wasOverridden = false;
                // Format is not set when the requested format equals the provider's own default
                // from the six listed, so the URL can rely on that default; for example, a Json
                // default with a Json request gives no format=, while an Xml request writes it.
                if (provider is IWantToControlMyResponseFormats)
                {
                    var customDefault = ((IWantToControlMyResponseFormats) provider).GetDefaultResponseFormat();
                    if (customDefault != null)
                    {
                        foreach (var f in new[]
                        {
                            eResponseFormat.HtmlTable, eResponseFormat.TabSeparatedFile, eResponseFormat.CommaSeparatedFile,
                            eResponseFormat.Json, eResponseFormat.Xml, eResponseFormat.QvxFile
                        })
                        {
                            if (customDefault == f)
                            {
                                if (format != f) res.Format = format.EXT_ToQueryParam();
                                wasOverridden = true;
                                break;
                            }
                        }
                    }
                }
                // This runs when the provider has no custom default, returns null, or returns a
                // format outside the listed six.
                if (!wasOverridden)
                {
                    res.Format = format.EXT_ToQueryParam();
                }
            }
            // An empty or null token leaves LoadAccessToken unset, so toUrl writes no
            // loadAccessToken parameter.
            if (!string.IsNullOrEmpty(accessToken))
            {
                res.LoadAccessToken = accessToken;
            }
            return res;
        }

        public IEnumerable<Param> Params
        {
            get { return _params; }
        }

        public string LoadAccessToken;
        public bool IncludeAppId;
        public string TableName;
        public string ConnectorID;
        public bool IsRaw;

        /// <summary>
        /// Private so that instances come only from Create, which fills the fields toUrl reads.
        /// </summary>
        private StructuredLoadUrl()
        {
        }

        /// <summary>
        /// funcParam has no default here, so each caller passes one when includeTableParams is
        /// true.
        /// </summary>
        private string toUrl(bool includeTableParams
            , System.Func<string, string> funcConnName = null, System.Func<string, string> funcTableName = null
            , System.Func<string, string, string> funcParam = null, System.Func<string, string> funcFormat = null,
            System.Func<string, string> funcLoadAccessToken = null)
        {
            if (funcConnName == null) funcConnName = s => s;
            if (funcTableName == null) funcTableName = t => $"{ReservedParameterNames.table}={t}";
            if (funcFormat == null) funcFormat = f => $"{ReservedParameterNames.format}={f}";
            if (funcLoadAccessToken == null) funcLoadAccessToken = t => $"{ReservedParameterNames.loadAccessToken}={t}";
            var retval = new StringBuilder(protocol + Hostname);
            // Create always sets Port, so this check only matters for objects whose Port was
            // cleared to null afterwards.
            if (Port != null)
            {
                retval.Append(portToUseIncludingColon);
            }
            retval.Append("/data");
            // ConnectorID and the table name are written without URL encoding, unlike parameter
            // values and the access token.
            retval.Append($"?{ReservedParameterNames.connectorID}=" + ConnectorID + $"&" + funcTableName(TableName));
            if (includeTableParams)
            {
                // Only values are encoded, via Param.EncodedValue; parameter names go in as given.
                var paramsSafe = _params.Select(a => funcParam(a.Name, a.EncodedValue));
                var paramsAsString = string.Join("&", paramsSafe.ToArray());
                if (!string.IsNullOrEmpty(paramsAsString))
                {
                    retval.Append($"&{paramsAsString}");
                }
            }
            if (IncludeAppId)
            {
                // appID is written with an empty value.
                retval.Append($"&{ReservedParameterNames.appID}=");
            }
            if (!string.IsNullOrEmpty(Format))
            {
                retval.Append($"&{funcFormat(Format)}");
            }
            if (!string.IsNullOrEmpty(LoadAccessToken))
            {
                // The token is URL-encoded before it reaches the formatter, so the HTML version
                // also shows the encoded form.
                retval.Append("&" + funcLoadAccessToken(Web.UrlEncode(LoadAccessToken)));
            }
            return retval.ToString();
        }

        /// <summary>
        /// The tooltip attribute goes on every parameter value span, marking those values as
        /// editable inputs.
        /// </summary>
        public string ToHTMLUrl(bool includeBootstrapToolTips)
        {
            var bootStrapToolTip =
                " data-toggle='tooltip' data-placement='right' ng-attr-title='This is an input parameter from the table which you can change in the load script/request.'";
            if (!includeBootstrapToolTips)
            {
                bootStrapToolTip = "";
            }
            return toUrl(true, cn => $"<span class='script-connector-name'>{cn}</span>"
                , tn => $"<span class='script-table'>table</span>=<span class='script-table-name'>{tn}</span>"
                , (k, v) => $"<span class='script-param-name'>{k}</span>=<span class='script-param-value'{bootStrapToolTip}>{v}</span>"
                , fm => $"<span class='script-param-format'>format</span>=<span class='script-param-format-value'>{fm}</span>",
                lat =>
                    $"<span class='script-param-load-access-token'>loadAccessToken</span>=<span class='script-param-load-access-token-value'>{lat}</span>");
        }

        /// <summary>
        /// Null table, format and token formatters select the plain key=value defaults in toUrl.
        /// </summary>
        public string ToBasicUrl()
        {
            return toUrl(true, null, null, (k, v) => $"{k}={v}");
        }

        /// <summary>
        /// Holds one extra query parameter; Value is stored unencoded and is only encoded when the
        /// URL is built.
        /// </summary>
        public class Param
        {
            public readonly string Name;
            public readonly string Value;

            public string EncodedValue
            {
                get
                {
                    // Any apostrophe left by Web.UrlEncode becomes %27, so encoded values carry no
                    // raw single quote.
                    return Web.UrlEncode(Value).Replace("'", "%27");
                }
            }

            public Param(string name, string valueNotUrlEncoded)
            {
                this.Name = name;
                this.Value = valueNotUrlEncoded;
            }
        }
    }
}
