/*
 * Runs QwcWebServer.ProcessHttpRequest in process on an InMemoryRequest, using a regex connector
 * that ConnectorFactory builds from its ID. The query string carries the connector ID, table,
 * parameters and output format. The tests check CSV quoting, JSON as an array of row objects, a
 * hook called before the first write, and a missing parameter answered with a plain-text 400.
 * InMemoryRequest records the status, content type, headers, bytes written, write count and
 * whether output was closed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorEngine.Dalnebex.WebServer;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Dummy_Implementations;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using Xunit;

public class QwcWebServerTests
{
	[Fact]
	public void AnswersALoadUrlInCsvWithRfc4180Quoting()
	{
		var cfgCalls = 0;
		int writesBeforeHook = -1;
		// The hook records how many writes had already happened when it ran, which proves it fired
		// before any output.
		var cfg = new AdditionalProcessHttpRequestCfg { OnBeforeFirstWrite = r => { cfgCalls++; writesBeforeHook = r.WriteCount; } };

		// In the text a "b,c" d, the regex captures the quoted part, giving one match, "b,c" with
		// its quotes. That value needs both comma and quote handling in CSV.
		var req = Run("table=SimpleMatch&text=" + Uri.EscapeDataString("a \"b,c\" d") + "&regEx=" + Uri.EscapeDataString("(\"[^\"]*\")") + "&format=csv", cfg);

		Assert.Equal(200, req.StatusCode);
		Assert.StartsWith("text/csv", req.ContentType);
		Assert.Equal(1, cfgCalls);
		Assert.Equal(0, writesBeforeHook);
		var lines = req.Body.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
		// The body is a header line and one data row; RemoveEmptyEntries drops the empty piece
		// after the last CRLF.
		Assert.Equal(2, lines.Length);
		// Each inner quote is doubled and the field is wrapped in quotes, so "b,c" becomes
		// """b,c""".
		Assert.Contains("\"\"\"b,c\"\"\"", lines[1]);
		Assert.True(req.Closed);
	}

	[Fact]
	public void AnswersALoadUrlInJsonAsAnArrayOfRowObjects()
	{
		// The two numbers in the text give two rows, 12 and 345, in the Match column.
		var req = Run("table=SimpleMatch&text=" + Uri.EscapeDataString("Order 12 has 345 items") + "&regEx=" + Uri.EscapeDataString("(\\d+)") + "&format=json");

		Assert.StartsWith("application/json", req.ContentType);
		var rows = Newtonsoft.Json.Linq.JArray.Parse(req.Body);
		Assert.Equal(new[] { "12", "345" }, rows.Select(r => (string)r["Match"]));
	}

	[Fact]
	public void AMissingRequiredParameterIsA400WithTheMessageAsText()
	{
		// The regEx parameter is left out, and the error text must name it.
		var req = Run("table=SimpleMatch&text=abc&format=csv");

		Assert.Equal(400, req.StatusCode);
		Assert.StartsWith("text/plain", req.ContentType);
		Assert.Contains("regEx", req.Body);
	}

	private static InMemoryRequest Run(string query, AdditionalProcessHttpRequestCfg cfg = null)
	{
		// StandaloneFilter gets an empty list, and the connector is looked up by its ID.
		IAPIConnectorWrapper wrapper = new ConnectorFactory(new StandaloneFilter(new List<string>()))
			.CreateConnectorWrapper("TextAnalyser_RegExConnector", ConnectorCfgBuilder.StandaloneTestServices);
		var req = new InMemoryRequest("connectorID=TextAnalyser_RegExConnector&" + query);
		// The tests read the reply as soon as this returns, so processing is expected to finish
		// inside the call.
		new QwcWebServer(new TestLogger()).ProcessHttpRequest(null, req, wrapper, cfg);
		return req;
	}

	/// <summary>
	/// A request with a query string; the response body is kept in memory.
	/// </summary>
	private class InMemoryRequest : IWebRequestAndResponse
	{
		/// <summary>
		/// Writes land in this stream. GetResponseStream exposes the same stream, so Body sees data
		/// from either path, but only WriteData raises WriteCount.
		/// </summary>
		private readonly MemoryStream _body = new MemoryStream();

		public InMemoryRequest(string query) => Query = query;

		/// <summary>
		/// Each read of Body decodes the whole stream as UTF-8.
		/// </summary>
		public string Body => Encoding.UTF8.GetString(_body.ToArray());
		public bool Closed { get; private set; }
		public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

		public int WriteCount { get; private set; }
		public void WriteString(string data) => WriteData(Encoding.UTF8.GetBytes(data));
		public void WriteData(byte[] data)
		{
			WriteCount++;
			_body.Write(data, 0, data.Length);
		}
		public Stream GetResponseStream => _body;
		public void FlushAndCloseOutputStream() => Closed = true;
		public void AddCustomResponseHeader(string name, string val) => Headers[name] = val;
		public string ContentType { get; set; }
		/// <summary>
		/// Defaults to 200, so a request whose status is never set reads as success.
		/// </summary>
		public int StatusCode { get; set; } = 200;
		public string Query { get; }
		public string UserHostAddress => "127.0.0.1";
		/// <summary>
		/// Rebuilds a full URL from the query, so code that parses the URL sees the same
		/// parameters.
		/// </summary>
		public string Url => "http://localhost:5555/data?" + Query;
		public string UserAgent => "test";
	}
}
