/*
 * Checks the AdSense connector with FakeApi, where Google answers each OAuth request with an
 * access token and every other request with the body given. The cases cover column names built
 * from report headers, the path to a saved report, the conversion of creation times, and the
 * account id that list tables need.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces.Exceptions;
using Xunit;

[Collection(FakeApi.Collection)]
public class GoogleAdSenseConnectorTests
{
    private static LocalHttpServer.Reply Google(FakeApi.Call call, string body)
        => call.Url.StartsWith("https://www.googleapis.com/oauth2/")
            ? FakeApi.Reply("{\"access_token\":\"at-ads\",\"expires_in\":3600}")
            : FakeApi.Reply(body);

    [Fact]
    public void GenerateSavedReportNamesColumnsByHeaderTypeAndNameForTheRunsIds()
    {
        const string body = "{\"kind\":\"adsense#report\",\"headers\":[{\"name\":\"DATE\",\"type\":\"DIMENSION\"},{\"name\":\"EARNINGS\",\"type\":\"METRIC_CURRENCY\",\"currency\":\"EUR\"}],"
            + "\"rows\":[[\"2026-11-01\",\"1.25\"],[\"2026-11-02\",\"0.40\"]]}";
        using (var api = new FakeApi(call => Google(call, body)))
        {
            // reportId decodes to " rep/7 "; the call asserted below shows it trimmed, with its
            // slash escaped as %2F in the path.
            var writer = ConnectorFactoryTests.RunTable("GoogleAdSenseConnector",
                "table=GenerateSavedReport&accountId=pub-123&reportId=%20rep%2F7%20&format=csv" + "&" + ConnectorFactoryTests.RefreshToken("rt-ads-1"));

            var rows = writer.GetRowsThreadSafe(0);
            // Each column is named by header type and name joined by an underscore: DIMENSION and
            // DATE give DIMENSION_DATE, METRIC_CURRENCY and EARNINGS give
            // METRIC_CURRENCY_EARNINGS.
            Assert.Equal(new[] { "2026-11-01", "2026-11-02" }, rows.Select(r => r["DIMENSION_DATE"].ToString()));
            Assert.Equal(new[] { "1.25", "0.40" }, rows.Select(r => r["METRIC_CURRENCY_EARNINGS"].ToString()));
            Assert.Contains(api.Calls, c => c.Url == "https://www.googleapis.com/adsense/v1.4/accounts/pub-123/reports/rep%2F7");
        }
    }

    [Fact]
    public void AccountsTurnTheCreationMillisecondsIntoUtcAndListTablesNeedTheirAccount()
    {
        using (var api = new FakeApi(call => Google(call, "{\"kind\":\"adsense#accounts\",\"items\":[{\"kind\":\"adsense#account\",\"id\":\"pub-123\",\"name\":\"Shop\",\"premium\":false,\"timezone\":\"Europe/Oslo\",\"creationTime\":\"1700000000000\"}]}")))
        {
            var row = ConnectorFactoryTests.RunTable("GoogleAdSenseConnector", "table=Accounts" + "&" + ConnectorFactoryTests.RefreshToken("rt-ads-2")).GetRowsThreadSafe(0).Single();
            Assert.Equal("pub-123", row["id"]);
            // 1700000000000 milliseconds after the Unix epoch is 2023-11-14 22:13:20 UTC.
            Assert.Equal(new System.DateTime(2023, 11, 14, 22, 13, 20), row["creation_time_utc"]);

            // An empty accountId is refused as an invalid parameter.
            Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("GoogleAdSenseConnector", "table=AdClients&accountId=" + "&" + ConnectorFactoryTests.RefreshToken("rt-ads-2")));
        }
    }
}
