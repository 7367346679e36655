using System.Collections.Generic;
using System.Data;
using System.Linq;
using APIConnectorInterfaces.Exceptions;
using Xunit;

[Collection(FakeApi.Collection)]
public class FacebookInsightsConnectorTests
{
    /// <summary>
    /// Facebook Insights reuses the fan-pages RunTable with the TokenInRedirect flow.
    /// </summary>
    private static IList<DataRow> Run(string query) => FacebookFanPagesConnectorTests.RunTable("FacebookInsightsConnector", "TokenInRedirect", query).GetRowsThreadSafe(0);

    [Fact]
    public void APageMetricTableFromTheMetricListRunsWithThePagesOwnToken()
    {
        using (var api = new FakeApi(call =>
        {
            // The first call trades the user's token for the page's own token; every other call
            // gets the insights body.
            if (call.Url.StartsWith("https://graph.facebook.com/v8.0/p1?fields=access_token"))
                return FakeApi.Reply("{\"access_token\":\"page-token\",\"id\":\"p1\"}");
            return FakeApi.Reply("{\"data\":[{\"id\":\"p1/insights/page_impressions/day\",\"name\":\"page_impressions\",\"period\":\"day\",\"title\":\"Daily Total Impressions\",\"description\":\"Daily: impressions\","
                + "\"values\":[{\"value\":40,\"end_time\":\"2020-01-02T08:00:00+0000\"},{\"value\":55,\"end_time\":\"2020-01-03T08:00:00+0000\"}]}]}");
        }))
        {
            var rows = Run("table=page_impressions&pageId=p1&startDate=2020-01-01&endDate=2020-01-02&period=day&" + FacebookFanPagesConnectorTests.Token);

            Assert.Equal(new[] { "40", "55" }, rows.Select(r => r["value"].ToString()));
            Assert.All(rows, r => Assert.Equal("page_impressions", r["name"]));
            var insights = api.Calls.Last().Url;
            // The test expects until to be the day after endDate: endDate 2020-01-02 gives
            // until=2020-01-03.
            Assert.StartsWith("https://graph.facebook.com/v8.0/p1/insights/page_impressions?period=day&since=2020-01-01&until=2020-01-03", insights);
            // The insights call uses the page token, while the user token is only used for the
            // first call.
            Assert.Contains("access_token=page-token", insights);
            Assert.Contains("access_token=fb-token", api.Calls.First().Url);
        }
    }

    [Fact]
    public void TableNamesListsTheMetricsAndAMissingTokenIsRefused()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{}")))
        {
            // TableNames needs no token, makes no call and lists the connector's own metrics;
            // app_event isn't among them.
            var names = Run("table=TableNames");
            var ex = Assert.Throws<APIConnectorException>(() => Run("table=post_clicks&postId=p1_9&startDate=2020-01-01&endDate=2020-01-02&period=lifetime"));

            Assert.Contains(names, r => (string)r["TableName"] == "post_clicks" && (string)r["Group"] == "Post" && (string)r["Periods"] == "lifetime");
            Assert.Contains(names, r => (string)r["TableName"] == "api_calls" && (string)r["Group"] == "Application" && (string)r["Periods"] == "day,week");
            Assert.DoesNotContain(names, r => (string)r["TableName"] == "app_event");
            // The message names the connector by its display name.
            Assert.Equal("No access_token found for Garvovex Facebook Insights Connector", ex.Message);
            Assert.Empty(api.Calls);
        }
    }
}
