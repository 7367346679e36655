/*
 * Checks the Google Search Console connector's SearchAnalyticsQuery table with FakeApi, where
 * Google answers OAuth requests with a token and any other call with the string the case's
 * function returns for it. The cases cover paging by startRow, splitting each row's keys into one
 * column per dimension, and the checks on dates, dimensionFilter and maxResults.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces.Exceptions;
using Xunit;

[Collection(FakeApi.Collection)]
public class GoogleSearchConsoleConnectorTests
{
    private static LocalHttpServer.Reply Google(FakeApi.Call call, System.Func<FakeApi.Call, string> api)
        => call.Url.StartsWith("https://www.googleapis.com/oauth2/")
            ? FakeApi.Reply("{\"access_token\":\"at-gsc\",\"expires_in\":3600}")
            : FakeApi.Reply(api(call));

    /// <summary>
    /// Two rows whose keys follow the dimension order date, country.
    /// </summary>
    private const string Page = "{\"rows\":[{\"keys\":[\"2026-11-01\",\"nor\"],\"clicks\":3,\"impressions\":40,\"ctr\":0.075,\"position\":4.2},"
        + "{\"keys\":[\"2026-11-02\",\"swe\"],\"clicks\":1,\"impressions\":9,\"ctr\":0.111,\"position\":7.5}],\"responseAggregationType\":\"byProperty\"}";

    [Fact]
    public void SearchAnalyticsQuerySplitsTheKeysIntoDimensionColumnsAndPagesByStartRow()
    {
        // Only the body with startRow 0 gets rows; any later page has none, which ends the paging
        // after the second request.
        using (var api = new FakeApi(call => Google(call, c => c.Body.Contains("\"startRow\":0") ? Page : "{\"responseAggregationType\":\"byProperty\"}")))
        {
            var writer = ConnectorFactoryTests.RunTable("GoogleSearchConsoleConnector",
                "table=SearchAnalyticsQuery&siteUrl=https%3A%2F%2Fexample.no%2F&startDate=2026-11-01&endDate=2026-11-02&dimensions=date,country&format=csv" + "&" + ConnectorFactoryTests.RefreshToken("rt-gsc-1"));

            var rows = writer.GetRowsThreadSafe(0);
            Assert.Equal(new[] { "2026-11-01", "2026-11-02" }, rows.Select(r => r["dimension_date"].ToString()));
            // Each key goes to a column named dimension_ plus the dimension at the same position:
            // keys ["2026-11-01","nor"] give dimension_date and dimension_country.
            Assert.Equal(new[] { "nor", "swe" }, rows.Select(r => r["dimension_country"].ToString()));
            Assert.Equal(new[] { "3", "1" }, rows.Select(r => r["clicks"].ToString()));
            // The response-level aggregation type is copied onto every row.
            Assert.Equal("byProperty", rows[0]["responseAggregationType"]);
            var posts = api.Calls.Where(c => c.Url.StartsWith("https://www.googleapis.com/webmasters/")).ToList();
            Assert.All(posts, c => Assert.Equal("https://www.googleapis.com/webmasters/v3/sites/https%3A%2F%2Fexample.no%2F/searchAnalytics/query", c.Url));
            // Pages advance startRow by the rowLimit of 5000: first 0, then 5000.
            Assert.Equal(new[] { "{\"startDate\":\"2026-11-01\",\"endDate\":\"2026-11-02\",\"dimensions\":[\"date\",\"country\"],\"startRow\":0,\"rowLimit\":5000}",
                                 "{\"startDate\":\"2026-11-01\",\"endDate\":\"2026-11-02\",\"dimensions\":[\"date\",\"country\"],\"startRow\":5000,\"rowLimit\":5000}" },
                posts.Select(c => c.Body));
        }
    }

    [Fact]
    public void SearchAnalyticsQueryRefusesAnEndBeforeTheStartAndAFilterThatIsNoJsonArrayAndStopsAtMaxResults()
    {
        using (var api = new FakeApi(call => Google(call, c => Page)))
        {
            const string query = "table=SearchAnalyticsQuery&siteUrl=https%3A%2F%2Fexample.no%2F&dimensions=date,country";
            var dates = Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("GoogleSearchConsoleConnector",
                query + "&startDate=2026-11-02&endDate=2026-11-01" + "&" + ConnectorFactoryTests.RefreshToken("rt-gsc-2")));
            Assert.Contains("must not be before Start Date", dates.Message);
            // "country=nor" is not a JSON array, so this filter is refused.
            Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("GoogleSearchConsoleConnector",
                query + "&startDate=2026-11-01&endDate=2026-11-02&dimensionFilter=country%3Dnor" + "&" + ConnectorFactoryTests.RefreshToken("rt-gsc-2")));
            // Neither refusal sends a request, not even for a token.
            Assert.Empty(api.Calls);

            var rows = ConnectorFactoryTests.RunTable("GoogleSearchConsoleConnector", query + "&startDate=2026-11-01&endDate=2026-11-02&maxResults=1" + "&" + ConnectorFactoryTests.RefreshToken("rt-gsc-2")).GetRowsThreadSafe(0);
            // maxResults=1 keeps only the first of the page's two rows.
            Assert.Equal("nor", rows.Single()["dimension_country"]);
            // One query request is enough once maxResults is reached.
            Assert.Single(api.Calls, c => c.Url.StartsWith("https://www.googleapis.com/webmasters/"));

            // "date,%20,country" decodes to "date, ,country"; the blank entry is dropped, and the
            // columns are the same as before.
            var spaced = ConnectorFactoryTests.RunTable("GoogleSearchConsoleConnector", query.Replace("date,country", "date,%20,country") + "&startDate=2026-11-01&endDate=2026-11-02&maxResults=1" + "&" + ConnectorFactoryTests.RefreshToken("rt-gsc-2")).GetRowsThreadSafe(0).Single();
            Assert.Equal(new[] { "2026-11-01", "nor" }, new[] { spaced["dimension_date"], spaced["dimension_country"] });
        }
    }
}
