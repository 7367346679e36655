using System;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Dalnebex;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;

namespace APIConnectorEngine.Dalnebex.WebServer
{
	/// <summary>
	/// Serves load URLs (/data?connectorID=…&amp;table=…&amp;format=…&amp;parameters): runs the
	/// table on the wrapper's connector and streams it to the response in the requested format.
	/// </summary>
	public class QwcWebServer : IProcessHttpTableRequest
	{
		/// <summary>
		/// The table served when there is no connector (an info request): one row per installed
		/// connector.
		/// </summary>
		public const string INSTALLED_CONNECTORS_TABLE = "InstalledConnectors";

		/// <summary>
		/// The format of a tabular table when the URL names none and the connector has no
		/// default: QVX, which load scripts read with "(qvx)".
		/// </summary>
		public const eResponseFormat DEFAULT_FORMAT = eResponseFormat.QvxFile;

		private readonly ILogger _logger;

		public QwcWebServer(ILogger logger)
		{
			_logger = logger;
		}

		/// <summary>
		/// Never throws for a failed table: a failure before any output is answered with status
		/// 400 (invalid parameter, unsupported table, bad format) or 500 and the message as text;
		/// after output the error is appended in the format's way. The output stream is flushed
		/// and closed at the end.
		/// </summary>
		public void ProcessHttpRequest(IInstalledConnectors installedConnectors, IWebRequestAndResponse req, IAPIConnectorWrapper connectorWrapper, AdditionalProcessHttpRequestCfg cfg = null)
		{
			if (req == null)
				throw new ArgumentNullException(nameof(req));

			var query = Web.ParseQueryString(req.Query, true);
			var table = GetReserved(query, CONSTS.ReservedParameterNames.table);
			var connector = connectorWrapper?.Connector;
			var logInfo = new AdditionalInfo()
				.Add(AdditionalInfo.KEY_USERIP, req.UserHostAddress)
				.Add(AdditionalInfo.KEY_REQUEST_URL, StringHelpers.CensorCommonSensitiveUrlParams(req.Url ?? ""));

			var defaultFormat = (connector as IWantToControlMyResponseFormats)?.GetDefaultResponseFormat() ?? DEFAULT_FORMAT;
			ResponseTableWriter writer = null;
			try
			{
				var requested = ParseFormat(GetReserved(query, CONSTS.ReservedParameterNames.format));
				writer = new ResponseTableWriter(req, cfg, table, requested, defaultFormat);
				if (string.IsNullOrEmpty(table) && connector != null)
					throw new APIConnectorInvalidParameterException("Parameter " + CONSTS.ReservedParameterNames.table + " missing.", CONSTS.ReservedParameterNames.table, this);

				var rp = new RequestPackage(table, eEnvironment.DataRequest, false, writer, new ResponseProgress(),
					new AdditionalRequestInfo("qwcWebServer") { UserHostAddress = req.UserHostAddress })
				{
					QueryParams = query
				};
				if (connector != null)
					connector.OnRequestTable(rp);
				else
					WriteInfoTable(installedConnectors, rp);
				writer.Finish();
				_logger?.Trace(this, "Served table '" + table + "' of " + (connector?.ConnectorId ?? "(no connector)"), logInfo);
			}
			catch (Exception ex)
			{
				var message = MessageFor(ex);
				_logger?.Error(this, ex, "Table request failed: " + message, logInfo);
				try
				{
					if (writer != null)
					{
						writer.Fail(StatusCodeFor(ex), message);
					}
					else
					{
						req.StatusCode = StatusCodeFor(ex);
						req.ContentType = "text/plain; charset=utf-8";
						req.WriteData(new System.Text.UTF8Encoding(false).GetBytes(message));
					}
				}
				catch (Exception writeEx)
				{
					_logger?.Warn(this, writeEx, "Could not write the error to the response.", logInfo);
				}
			}
			finally
			{
				try
				{
					req.FlushAndCloseOutputStream();
				}
				catch (Exception closeEx)
				{
					_logger?.Warn(this, closeEx, "Could not close the response.", logInfo);
				}
			}
		}

		/// <summary>
		/// Accepts the load URL values (tsv, csv, html, qvx, xml, json, raw) and the
		/// eResponseFormat names, in any case; null or empty gives null.
		/// </summary>
		internal static eResponseFormat? ParseFormat(string value)
		{
			if (string.IsNullOrEmpty(value))
				return null;
			foreach (eResponseFormat f in Enum.GetValues(typeof(eResponseFormat)))
			{
				if (string.Equals(f.EXT_ToQueryParam(), value, StringComparison.OrdinalIgnoreCase))
					return f;
			}
			if (!value.All(char.IsDigit) && Enum.TryParse(value, true, out eResponseFormat parsed))
				return parsed;
			throw new APIConnectorInvalidParameterException("Unsupported format '" + value + "'.", CONSTS.ReservedParameterNames.format, null);
		}

		/// <summary>
		/// Exact key first, then the first key equal ignoring case.
		/// </summary>
		private static string GetReserved(NameValueCollection query, string name)
		{
			var value = query[name];
			if (value != null)
				return value;
			var key = query.AllKeys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
			return key == null ? null : query[key];
		}

		private static int StatusCodeFor(Exception ex)
		{
			return ex is APIConnectorInvalidParameterException || ex is APIConnectorUnsupportedTableException ? 400 : 500;
		}

		/// <summary>
		/// The user message of an APIConnectorException when it has one, else the exception message.
		/// </summary>
		private static string MessageFor(Exception ex)
		{
			var userMessage = (ex as APIConnectorException)?.UserMessage;
			return string.IsNullOrEmpty(userMessage) ? ex.Message : userMessage;
		}

		/// <summary>
		/// Without a connector only INSTALLED_CONNECTORS_TABLE (also the default) is served.
		/// </summary>
		private void WriteInfoTable(IInstalledConnectors installedConnectors, RequestPackage rp)
		{
			if (!string.IsNullOrEmpty(rp.TableName) && rp.TableName != INSTALLED_CONNECTORS_TABLE)
				throw new APIConnectorUnsupportedTableException(this, rp.TableName);
			var dt = new DataTable(INSTALLED_CONNECTORS_TABLE);
			dt.Columns.Add("ConnectorID");
			dt.Columns.Add("Name");
			dt.Columns.Add("Version");
			foreach (var c in installedConnectors?.GetInstalledConnectors() ?? Enumerable.Empty<IAPIConnector>())
				dt.Rows.Add(c.ConnectorId, c.Name, c.Version?.ToString());
			rp.WriteSingle(dt);
		}

		/// <summary>
		/// A load URL has nobody watching progress and is never cancelled.
		/// </summary>
		private class ResponseProgress : IProgress
		{
			public void Set(int max, int current, string msg) { }

			public void Finish() { }

			public bool Cancelled => false;
		}
	}
}
