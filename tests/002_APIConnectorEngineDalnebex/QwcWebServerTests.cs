using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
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
		var cfg = new AdditionalProcessHttpRequestCfg { OnBeforeFirstWrite = r => { cfgCalls++; writesBeforeHook = r.WriteCount; } };

		var req = Run("connectorID=EchoConnector&table=Echo&text=" + Uri.EscapeDataString("a,b \"c\"") + "&format=csv", cfg);

		Assert.Equal(200, req.StatusCode);
		Assert.StartsWith("text/csv", req.ContentType);
		Assert.Equal(1, cfgCalls);
		Assert.Equal(0, writesBeforeHook);
		Assert.Equal("Text,Length\r\n\"a,b \"\"c\"\"\",7\r\n\"second\npart\",11\r\n", req.Body);
		Assert.True(req.Closed);
	}

	[Fact]
	public void AnswersALoadUrlInJsonAsAnArrayOfRowObjects()
	{
		var req = Run("connectorID=EchoConnector&table=Echo&text=hi&format=json");

		Assert.StartsWith("application/json", req.ContentType);
		Assert.Equal("[\r\n{\"Text\":\"hi\",\"Length\":2},\r\n{\"Text\":\"second\\npart\",\"Length\":11}\r\n]", req.Body);
	}

	[Fact]
	public void AMissingRequiredParameterIsA400WithTheMessageAsText()
	{
		var req = Run("connectorID=EchoConnector&table=Echo&format=csv");

		Assert.Equal(400, req.StatusCode);
		Assert.StartsWith("text/plain", req.ContentType);
		Assert.Contains("text", req.Body);
		Assert.DoesNotContain("Length", req.Body);
	}

	private static InMemoryRequest Run(string query, AdditionalProcessHttpRequestCfg cfg = null)
	{
		var connector = new EchoConnector();
		connector.Initialise(new TestServices());
		var req = new InMemoryRequest(query);
		new QwcWebServer(new TestLogger()).ProcessHttpRequest(null, req, new Wrapper(connector), cfg);
		return req;
	}

	/// <summary>
	/// Table Echo needs the parameter "text"; it writes the text and its length, then a second part holding a line break.
	/// </summary>
	private class EchoConnector : APIConnectorBase
	{
		private readonly ParameterSimple _text = new ParameterSimple("text");

		public override string Name => "Echo";
		public override string HelpUrl => "";
		public override ePriceBand GetPriceBand() => ePriceBand.TestOnly;

		protected override void PopulateTableSet(TableSet ts) => ts.AddTableDefinition("Echo").AsRequired(_text);

		protected override void onRequestTable(RequestPackage r)
		{
			string text = null;
			tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () => text = _text.CurrentValue);
			r.Write(Table(text));
			r.Write(Table("second\npart"));
		}

		private static DataTable Table(string text)
		{
			var dt = new DataTable();
			dt.Columns.Add("Text");
			dt.Columns.Add("Length", typeof(int));
			dt.Rows.Add(text, text.Length);
			return dt;
		}
	}

	private class Wrapper : IAPIConnectorWrapper
	{
		public Wrapper(IAPIConnector connector) => Connector = connector;
		public IAPIConnector Connector { get; }
		public IAPIConnectorServices ConnectorServices => null;
	}

	/// <summary>
	/// Stands in until 002's APIConnectorServices is in the build; only Settings is used.
	/// </summary>
	private class TestServices : IAPIConnectorServices
	{
		public IEnvironment Environment => null;
		public IEncryptor ParamEncryptor => null;
		public IHttpHelper GetHttpHelper() => null;
		public IHttpHelper GetHttpHelper(bool logErrorsInternally) => null;
		public ICache Cache => null;
		public IDataHelper DataHelper => null;
		public ISettingsStorer Settings { get; } = new DummySettingsStorer();
		public ILogger Logger { get; } = new TestLogger();
		public IAPIUsageTracker APICallTracker => null;
		public IOAuth2AccessTokenCachingService OAuth2AccessTokenCachingService => null;
		public IInMemoryStore ConnectorAndUserScopedInMemoryStore => null;
		public IInMemoryStore ConnectorWideInMemoryStore => null;
		public Func<string, ISerialisationService> GetConnectorAndUserScopedSerializationServiceCreator => null;
		public Func<string, ISerialisationService> GetConnectorScopedSerializationServiceCreator => null;
		public IOAuth1APIHelper GetOAuth1APIHelper(IOAuth1Implementation oAuth1Implementation) => null;
		public IOAuth2APIHelper GetOAuth2APIHelperNoRefreshToken() => null;
		public IOAuth2WithRefreshTokenAPIHelper GetOAuth2WithRefreshTokenAPIHelper(IOAuth2ImplementationRefreshToken oauthImpl) => null;
		public void AttemptToShowUserBalloon(string message) { }
	}

	/// <summary>
	/// A request with a query string; the response body is kept in memory.
	/// </summary>
	private class InMemoryRequest : IWebRequestAndResponse
	{
		private readonly MemoryStream _body = new MemoryStream();

		public InMemoryRequest(string query) => Query = query;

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
		public int StatusCode { get; set; } = 200;
		public string Query { get; }
		public string UserHostAddress => "127.0.0.1";
		public string Url => "http://localhost:5555/data?" + Query;
		public string UserAgent => "test";
	}
}
