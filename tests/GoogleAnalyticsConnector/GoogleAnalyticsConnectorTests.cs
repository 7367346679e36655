/*
 * Runs the Google Analytics connector by load URL against FakeApi, which answers token requests
 * with a fixed access token and every other request from a function each test supplies. The tests
 * check that a prebuilt query is sent with the profile and dates and that paging follows nextLink,
 * that goals come back with decimal values, and that bad date ranges or a query URI without a
 * profile are refused before any request is made.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces.Exceptions;
using Xunit;

[Collection(FakeApi.Collection)]
public class GoogleAnalyticsConnectorTests
{
    /// <summary>
    /// Any URL under the OAuth2 path gets an access token, so the connector can trade the refresh
    /// token first. All other URLs are answered by the test's function, which chooses a body by
    /// looking at the URL.
    /// </summary>
    private static LocalHttpServer.Reply Google(FakeApi.Call call, System.Func<string, string> api)
        => call.Url.StartsWith("https://www.googleapis.com/oauth2/")
            ? FakeApi.Reply("{\"access_token\":\"at-ga\",\"expires_in\":3600}")
            : FakeApi.Reply(api(call.Url));

    /// <summary>
    /// One dimension and one metric header, which the first test reads back as the columns
    /// dim_country and metric_sessions.
    /// </summary>
    private const string Headers = "\"columnHeaders\":[{\"name\":\"ga:country\",\"columnType\":\"DIMENSION\",\"dataType\":\"STRING\"},{\"name\":\"ga:sessions\",\"columnType\":\"METRIC\",\"dataType\":\"INTEGER\"}]";

    [Fact]
    public void DataFromTemplateQueryAsksForThePrebuiltQueryOnTheRunsProfileAndDatesAndFollowsNextLink()
    {
        // The first page holds two rows and a nextLink with start-index=3. The fake answers that
        // link with the third row, so all three of totalResults come back over two data calls.
        using (var api = new FakeApi(call => Google(call, url => url.Contains("start-index=3")
            ? "{" + Headers + ",\"rows\":[[\"Denmark\",\"9\"]],\"itemsPerPage\":2,\"totalResults\":3}"
            : "{" + Headers + ",\"rows\":[[\"Norway\",\"120\"],[\"Sweden\",\"45\"]],\"itemsPerPage\":2,\"totalResults\":3,"
              + "\"nextLink\":\"https://www.googleapis.com/analytics/v3/data/ga?ids=ga:12345&start-index=3\"}")))
        {
            // prebuiltQuery is URL-encoded so that its own & and = stay inside a single load
            // parameter.
            var writer = ConnectorFactoryTests.RunTable("GoogleAnalyticsConnector",
                "table=DataFromTemplateQuery&profileId=12345&startDate=2026-11-01&endDate=2026-11-30&format=csv&prebuiltQuery="
                + Web.UrlEncode("metrics=ga:sessions&dimensions=ga:country&sort=-ga:sessions") + "&" + ConnectorFactoryTests.RefreshToken("rt-ga-1"));

            var rows = writer.GetRowsThreadSafe(0);
            Assert.Equal(new[] { "Norway", "Sweden", "Denmark" }, rows.Select(r => r["dim_country"].ToString()));
            Assert.Equal(new[] { "120", "45", "9" }, rows.Select(r => r["metric_sessions"].ToString()));
            // The first URL is built by the connector: the profile colon encoded as %3a,
            // max-results=10000, the prebuilt query and then the dates. The second is the nextLink
            // as given, with only quotaUser added. The filter leaves out the token call.
            Assert.Equal(new[] {
                "https://www.googleapis.com/analytics/v3/data/ga?ids=ga%3a12345&max-results=10000&metrics=ga:sessions&dimensions=ga:country&sort=-ga:sessions&start-date=2026-11-01&end-date=2026-11-30&quotaUser=StandaloneTestServices_UserID",
                "https://www.googleapis.com/analytics/v3/data/ga?ids=ga:12345&start-index=3&quotaUser=StandaloneTestServices_UserID" },
                api.Calls.Where(c => c.Url.Contains("/analytics/v3/")).Select(c => c.Url));
        }
    }

    [Fact]
    public void GoalsListsEachGoalWithItsValue()
    {
        using (var api = new FakeApi(call => Google(call, url => "{\"items\":[{\"id\":\"1\",\"profileId\":\"12345\",\"name\":\"Signup\",\"value\":12.5,\"active\":true},"
            + "{\"id\":\"2\",\"profileId\":\"12345\",\"name\":\"Order\",\"value\":40,\"active\":false}]}")))
        {
            var rows = ConnectorFactoryTests.RunTable("GoogleAnalyticsConnector", "table=Goals&format=csv&" + ConnectorFactoryTests.RefreshToken("rt-ga-3")).GetRowsThreadSafe(0);

            Assert.Equal(new[] { "Signup", "Order" }, rows.Select(r => r["name"].ToString()));
            // The value column is typed, so both 12.5 and the whole number 40 read back as
            // decimals.
            Assert.Equal(new[] { 12.5m, 40m }, rows.Select(r => (decimal)r["value"]));
            Assert.Contains("/management/accounts/~all/webproperties/~all/profiles/~all/goals/", api.Calls.Last().Url);
        }
    }

    [Fact]
    public void DataFromTemplateQueryRefusesAnEndBeforeTheStartAndAQueryUriWithoutProfile()
    {
        using (var api = new FakeApi(call => Google(call, url => "{}")))
        {
            var dates = Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("GoogleAnalyticsConnector",
                "table=DataFromTemplateQuery&profileId=12345&startDate=2026-11-30&endDate=2026-11-01&prebuiltQuery=metrics%3Dga%3Asessions" + "&" + ConnectorFactoryTests.RefreshToken("rt-ga-2")));
            Assert.Contains("must not be before Start Date", dates.Message);

            Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("GoogleAnalyticsConnector",
                "table=DataFromQueryURI&feed=" + Web.UrlEncode("dimensions=ga:country&metrics=ga:sessions") + "&" + ConnectorFactoryTests.RefreshToken("rt-ga-2")));
            // Neither refused run reached the API, not even the token endpoint.
            Assert.Empty(api.Calls);
        }
    }
}
