/*
 * Runs the YouTube Analytics connector through RunTable, with a refresh token added by
 * ConnectorFactoryTests.RefreshToken and FakeApi answering by URL. The class is in the
 * FakeApi.Collection test collection, so xUnit does not run it in parallel with the other classes
 * in that collection. The tests check that report columns are named from the column headers and
 * that the run's dates are sent, and that a reversed date range and a missing token are refused
 * before any call.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces.Exceptions;
using Xunit;

[Collection(FakeApi.Collection)]
public class YouTubeAnalyticsConnectorTests
{
    /// <summary>
    /// Any Google OAuth URL gets an access token answer, so the refresh step succeeds; every other
    /// call gets the given body.
    /// </summary>
    private static LocalHttpServer.Reply Google(FakeApi.Call call, string body)
        => call.Url.StartsWith("https://www.googleapis.com/oauth2/")
            ? FakeApi.Reply("{\"access_token\":\"at-yta\",\"expires_in\":3600}")
            : FakeApi.Reply(body);

    [Fact]
    public void ReportNamesColumnsFromTheHeadersAndAsksForTheRunsDates()
    {
        // The header types set the column prefixes: the DIMENSION column becomes dim_day and the
        // METRIC column becomes metric_views.
        const string body = "{\"kind\":\"youtubeAnalytics#resultTable\",\"columnHeaders\":[{\"name\":\"day\",\"columnType\":\"DIMENSION\",\"dataType\":\"STRING\"},{\"name\":\"views\",\"columnType\":\"METRIC\",\"dataType\":\"INTEGER\"}],"
            + "\"rows\":[[\"2026-11-01\",12],[\"2026-11-02\",7]]}";
        using (var api = new FakeApi(call => Google(call, body)))
        {
            var writer = ConnectorFactoryTests.RunTable("YouTubeAnalyticsConnector",
                "table=Report&ids=channel%3D%3DMINE&startDate=2026-11-01&endDate=2026-11-02&metrics=views&dimensions=day&format=csv" + "&" + ConnectorFactoryTests.RefreshToken("rt-yta-1"));

            var rows = writer.GetRowsThreadSafe(0);
            Assert.Equal(new[] { "2026-11-01", "2026-11-02" }, rows.Select(r => r["dim_day"].ToString()));
            // The integer metric values are read back as their text form.
            Assert.Equal(new[] { "12", "7" }, rows.Select(r => r["metric_views"].ToString()));
            // Single requires exactly one report call among all the recorded calls, token calls
            // included.
            var report = api.Calls.Single(c => c.Url.StartsWith("https://youtubeanalytics.googleapis.com/v2/reports"));
            Assert.Contains("&startDate=2026-11-01&endDate=2026-11-02&metrics=views&dimensions=day", report.Url);
        }
    }

    [Fact]
    public void ReportRefusesAnEndDateBeforeTheStartAndARunWithoutToken()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{}")))
        {
            // The end date is a day before the start date, so the run is refused even though a
            // refresh token is present.
            var dates = Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("YouTubeAnalyticsConnector",
                "table=Report&ids=channel%3D%3DMINE&startDate=2026-11-02&endDate=2026-11-01&metrics=views" + "&" + ConnectorFactoryTests.RefreshToken("rt-yta-2")));
            Assert.Contains("must not be before Start Date", dates.Message);

            var noToken = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("YouTubeAnalyticsConnector",
                "table=MyChannel"));
            Assert.Contains("No refresh_token", noToken.Message);
            // Neither refusal reached the server, not even for a token exchange.
            Assert.Empty(api.Calls);
        }
    }
}
