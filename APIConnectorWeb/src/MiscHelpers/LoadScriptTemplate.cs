using System.Linq;
using System.Text;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;

namespace APIConnectorWeb.MiscHelpers
{
    /// <summary>
    /// The load script shown after a preview run: a LOAD of the previewed columns from the table's
    /// load URL, in two forms. The first reads the URL directly; the second (toString2) reads it
    /// through a web file data connection named after the product, for the host app's standard
    /// mode, where a script may not name a URL itself.
    /// </summary>
    public class LoadScriptTemplate
    {
        private const string URL_PLACEHOLDER = "\u0001LOAD_URL\u0001";
        private const int ROW_LIMIT = 100;

        private readonly string _tableName;
        private readonly string[] _columns;
        private readonly string _fieldPrefix;
        private readonly string _connectorName;
        private readonly bool _useRowLimit;

        public StructuredLoadUrl LoadUrl { get; }

        private LoadScriptTemplate(string tableName, string[] columns, string fieldPrefix, string connectorName, bool useRowLimit, StructuredLoadUrl loadUrl)
        {
            _tableName = tableName;
            _columns = columns;
            _fieldPrefix = fieldPrefix;
            _connectorName = connectorName;
            _useRowLimit = useRowLimit;
            LoadUrl = loadUrl;
        }

        /// <summary>
        /// Each column is loaded as [fieldPrefix + column]. With useRowLimit the script carries a
        /// commented-out FIRST prefix for a quick test load.
        /// </summary>
        public static LoadScriptTemplate CreateLoadScriptTemplate(string tableName, string[] columns, string fieldPrefix,
            int port, string hostname, bool isSecure, IAPIConnector connector,
            eResponseFormat responseFormat, bool useRowLimit, string accessToken)
        {
            var loadUrl = StructuredLoadUrl.Create(isSecure, hostname, port, tableName, connector, true, responseFormat, accessToken);
            return new LoadScriptTemplate(tableName, columns, fieldPrefix, connector.Name, useRowLimit, loadUrl);
        }

        /// <summary>
        /// The plain load URL of a table, e.g. http://localhost:5555/data?connectorID=…&amp;table=…
        /// </summary>
        public static string CreateLoadURL(bool isSecure, string hostname, int port, string tableName, IAPIConnector connector,
            bool includeAppId, eResponseFormat format, string accessToken)
        {
            return StructuredLoadUrl.Create(isSecure, hostname, port, tableName, connector, includeAppId, format, accessToken).ToBasicUrl();
        }

        /// <summary>
        /// The script HTML-encoded, with htmlLoadUrl (already HTML) where the URL goes; a header
        /// comment names the connector and table when includeHeaderComment is set.
        /// </summary>
        public string AsHtml(bool includeHeaderComment, string htmlLoadUrl, bool toString2 = false)
        {
            return Web.HtmlEncode(Build(includeHeaderComment, toString2)).Replace(URL_PLACEHOLDER, htmlLoadUrl);
        }

        private string Build(bool includeHeaderComment, bool toString2)
        {
            var sb = new StringBuilder();
            if (includeHeaderComment)
                sb.AppendLine($"// {_connectorName} - {_tableName}");
            sb.AppendLine($"[{Escape(_tableName)}]:");
            if (_useRowLimit)
                sb.AppendLine($"// FIRST {ROW_LIMIT}");
            sb.AppendLine("LOAD");
            sb.AppendLine(string.Join("," + System.Environment.NewLine,
                _columns.Select(c => $"\t[{Escape(c)}] as [{Escape(_fieldPrefix + c)}]")));
            var fileFormat = "txt, utf8, embedded labels, delimiter is ',', msq";
            if (toString2)
                sb.AppendLine($"FROM [lib://{CONSTS.ProductName}]").AppendLine($"(URL IS [{URL_PLACEHOLDER}], {fileFormat});");
            else
                sb.AppendLine($"FROM [{URL_PLACEHOLDER}]").AppendLine($"({fileFormat});");
            return sb.ToString();
        }

        private static string Escape(string name)
        {
            return (name ?? "").Replace("]", "]]");
        }
    }
}
