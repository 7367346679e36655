/*
 * Runs connectors the way the program creates them. ConnectorFactory, given a StandaloneFilter,
 * makes a wrapper for a connector id, and RunTable feeds it a RequestPackage built from a load-URL
 * query, collecting the rows in a DummyTableWriter for the assertions. The filter's list names
 * connectors to refuse, matched here although its case differs from the id. The tests cover the
 * regex and helper connectors' tables, refused and unknown ids, and a table set that is built only
 * once.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Implementations;
using APIConnectorInterfaces.Interfaces;
using Xunit;

/// <summary>
/// Connectors created as the program creates them and run with the parameters of a load URL.
/// </summary>
public class ConnectorFactoryTests
{
    /// <summary>
    /// Parses the load-URL query and passes the whole collection as QueryParams, with its table
    /// value also given as the table name in the DataRequest environment. Every other pair, such as
    /// text or regEx, therefore reaches the connector. cfg falls back to
    /// ConnectorCfgBuilder.StandaloneTestServices, and the filter's empty list lets any known id
    /// through.
    /// </summary>
    internal static DummyTableWriter RunTable(string connectorId, string loadUrlQuery, AdditionalRequestInfo requestInfo = null, ConnectorCfg cfg = null)
    {
        IAPIConnectorWrapper wrapper = new ConnectorFactory(new StandaloneFilter(new List<string>()))
            .CreateConnectorWrapper(connectorId, cfg ?? ConnectorCfgBuilder.StandaloneTestServices);
        var query = Web.ParseQueryString(loadUrlQuery, true);
        var writer = new DummyTableWriter();
        wrapper.Connector.OnRequestTable(new RequestPackage(query["table"], eEnvironment.DataRequest, false, writer, new DummyProgress(), requestInfo)
        {
            QueryParams = query
        });
        return writer;
    }

    /// <summary>
    /// The query pair of an OAuth2 refresh token, encrypted as the program keeps it after the OAuth flow.
    /// </summary>
    internal static string RefreshToken(string refreshToken) => "oauth2_encrypted_refresh_token=" + Web.UrlEncode(QwcHelpers.MasterEncrypt(refreshToken));

    [Fact]
    public void RegExConnectorListsEachCapture()
    {
        var writer = RunTable("TextAnalyser_RegExConnector",
            "connectorID=TextAnalyser_RegExConnector&table=SimpleMatch&text=" + Web.UrlEncode("Order 12 has 345 items") + "&regEx=" + Web.UrlEncode(@"(\d+)") + "&format=csv");

        var rows = writer.GetRowsThreadSafe(0);
        Assert.Equal(new[] { "12", "345" }, rows.Select(r => r["Match"].ToString()));
        // The pattern \d+ on "Order 12 has 345 items" matches "12" at offset 6 and "345" at offset
        // 13 ("Order " fills 0–5, "12" 6–7, " has " 8–12). So Index is the zero-based character
        // offset of each match.
        Assert.Equal("13", rows[1]["Index"].ToString());
    }

    [Fact]
    public void HelperConnectorEncryptsWithTheMasterEncryptor()
    {
        // The input=hello%20world pair reaches the connector decoded, which is why Original is
        // compared with "hello world".
        var writer = RunTable("HelperConnector", "connectorID=HelperConnector&table=Encrypt&input=hello%20world&format=json");

        DataRow row = writer.GetRowsThreadSafe(0).Single();
        Assert.Equal("hello world", row["Original"]);
        Assert.NotEqual("hello world", row["Encrypted"]);
        // Only MasterDecrypt is used to get the input back, so the Encrypt table must encrypt with
        // the master key.
        Assert.Equal("hello world", QwcHelpers.MasterDecrypt((string)row["Encrypted"]));
    }

    [Fact]
    public void HelperConnectorEchoesTheLoadUrlsQueryAndTheCallersAddress()
    {
        var echo = RunTable("HelperConnector", "connectorID=HelperConnector&table=EchoParameters&foo=bar&format=csv");
        // AdditionalRequestInfo carries the caller's address, and the RequestInfo table reports it
        // back in one row with Status "OK".
        var info = RunTable("HelperConnector", "connectorID=HelperConnector&table=RequestInfo&format=csv",
            new AdditionalRequestInfo("qwcWebServer") { UserHostAddress = "127.0.0.1" });

        // EchoParameters gives each query pair as a Key/Value row, so the extra foo=bar pair
        // appears among the rows.
        Assert.Contains(echo.GetRowsThreadSafe(0), r => (string)r["Key"] == "foo" && (string)r["Value"] == "bar");
        DataRow row = info.GetRowsThreadSafe(0).Single();
        Assert.Equal("OK", row["Status"]);
        Assert.Equal("127.0.0.1", row["UserHostAddress"]);
    }

    [Fact]
    public void RefusesDisabledAndUnlistedConnectorIds()
    {
        var factory = new ConnectorFactory(new StandaloneFilter(new List<string> { "helperconnector" }));

        // HelperConnector is on the filter's list in lower case and NoSuchConnector is unknown, so
        // both throw DalnebexException. A known id that is not listed still gets a wrapper.
        Assert.Throws<DalnebexException>(() => factory.CreateConnectorWrapper("HelperConnector", ConnectorCfgBuilder.StandaloneTestServices));
        Assert.Throws<DalnebexException>(() => factory.CreateConnectorWrapper("NoSuchConnector", ConnectorCfgBuilder.StandaloneTestServices));
        Assert.NotNull(factory.CreateConnectorWrapper("TextAnalyser_RegExConnector", ConnectorCfgBuilder.StandaloneTestServices));
    }

    [Fact]
    public void TheTableSetIsBuiltOnceAndAnUnknownTableReachesTheConnectorsRefusal()
    {
        var cfg = ConnectorCfgBuilder.StandaloneTestServices;
        IAPIConnectorWrapper wrapper = new ConnectorFactory(new StandaloneFilter(new List<string>())).CreateConnectorWrapper("HelperConnector", cfg);
        var tableSet = wrapper.Connector.GetTableSet();

        // Initialise runs after the first GetTableSet call. The Same check then shows that it
        // keeps the set already built rather than making a new one.
        wrapper.Connector.Initialise(wrapper.ConnectorServices);

        Assert.Same(tableSet, wrapper.Connector.GetTableSet());
        Assert.NotNull(tableSet.FindInTopLevelOrLinked("Encrypt"));
        // RunTable builds a fresh wrapper whose query holds only the table pair. The unknown name
        // ends in APIConnectorUnsupportedTableException, whose TableName gives it back.
        var ex = Assert.Throws<APIConnectorUnsupportedTableException>(() => RunTable("HelperConnector", "table=NoSuchTable"));
        Assert.Equal("NoSuchTable", ex.TableName);
    }
}
