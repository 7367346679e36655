/*
 * Runs the Ad Manager connector's Networks, Report and PQL tables against canned SOAP replies.
 * Answer routes each call: OAuth token requests by URL, the network and PQL services by URL
 * suffix, and the report steps by the operation name in the SOAP body. The report steps come in
 * the order run job, job status (already COMPLETED), download URL, then the gzipped TSV download.
 * Anything unmatched gets a 404.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using Xunit;

/// <summary>
/// The Ad Manager connector as a load URL runs it: its SOAP services (WCF), the token refresh and the report download
/// answered by FakeApi.
/// </summary>
[Collection(FakeApi.Collection)]
public class GoogleAdManagerConnectorTests
{
    /// <summary>
    /// {0} is the only format placeholder; Soap fills it with the response element.
    /// </summary>
    private const string Envelope = "<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'><soap:Body>{0}</soap:Body></soap:Envelope>";
    private const string Ns = "https://www.google.com/apis/ads/publisher/v202008";

    static GoogleAdManagerConnectorTests()
    {
        // A static constructor runs once before the class is first used, so both hosts are
        // registered with FakeApi before any test; Answer expects calls to both.
        FakeApi.Redirect("https://ads.google.com/");
        FakeApi.Redirect("https://storage.googleapis.com/");
    }

    /// <summary>
    /// Every query carries network code 123 and a refresh token, so each run starts with a token
    /// request.
    /// </summary>
    private static string Query(string table, string more)
        => "connectorID=GoogleAdManagerConnector&table=" + table + "&networkCode=123" + more
           + "&" + ConnectorFactoryTests.RefreshToken("refresh-1");

    private static LocalHttpServer.Reply Soap(string operation, string rval)
        => FakeApi.Reply(string.Format(Envelope, $"<{operation}Response xmlns='{Ns}'>{rval}</{operation}Response>"), 200, "text/xml; charset=utf-8");

    private static LocalHttpServer.Reply Answer(FakeApi.Call call)
    {
        if (call.Url.Contains("/oauth2/"))
            return FakeApi.Reply("{\"access_token\":\"access-1\",\"expires_in\":3600,\"token_type\":\"Bearer\"}");
        if (call.Url.EndsWith("/NetworkService"))
            return Soap("getAllNetworks", "<rval><id>7</id><displayName>News</displayName><networkCode>123</networkCode><timeZone>Europe/Oslo</timeZone><currencyCode>NOK</currencyCode><isTest>false</isTest></rval>");
        if (call.Url.EndsWith("/PublisherQueryLanguageService"))
            return Soap("select", "<rval><columnTypes><labelName>Name</labelName></columnTypes><columnTypes><labelName>Id</labelName></columnTypes><columnTypes><labelName>Day</labelName></columnTypes>"
                + "<rows><values xsi:type='TextValue'><value>Oslo</value></values><values xsi:type='NumberValue'><value>42</value></values>"
                + "<values xsi:type='DateValue'><value><year>2026</year><month>12</month><day>1</day></value></values></rows></rval>");
        // The report operations are matched on the body rather than the URL.
        if (call.Body.Contains("runReportJob"))
            return Soap("runReportJob", "<rval><id>99</id></rval>");
        if (call.Body.Contains("getReportJobStatus"))
            return Soap("getReportJobStatus", "<rval>COMPLETED</rval>");
        if (call.Body.Contains("getReportDownloadUrlWithOptions"))
            return Soap("getReportDownloadUrlWithOptions", "<rval>https://storage.googleapis.com/reports/99.tsv.gz</rval>");
        // The report file is a header line and two data rows, tab separated and gzip compressed.
        if (call.Url.EndsWith("/99.tsv.gz"))
            return new LocalHttpServer.Reply { BodyBytes = Gzip("Dimension.DATE\tColumn.AD_SERVER_IMPRESSIONS\n2026-12-01\t120\n2026-12-02\t80\n"), ContentType = "application/x-gzip" };
        return FakeApi.Reply("{}", 404);
    }

    private static byte[] Gzip(string text)
    {
        using (var ms = new MemoryStream())
        {
            // Disposing the GZipStream at the end of this inner using writes the gzip trailer into
            // ms; reading ms before that would give an incomplete archive.
            using (var gz = new GZipStream(ms, CompressionMode.Compress))
                gz.Write(Encoding.UTF8.GetBytes(text), 0, Encoding.UTF8.GetByteCount(text));
            return ms.ToArray();
        }
    }

    [Fact]
    public void NetworksAndAReportGiveTheRowsOfTheAnswers()
    {
        using (var api = new FakeApi(Answer))
        {
            var networks = ConnectorFactoryTests.RunTable("GoogleAdManagerConnector", Query("Networks", "")).GetRowsThreadSafe(0);
            var report = ConnectorFactoryTests.RunTable("GoogleAdManagerConnector", Query("Report",
                "&dateRangeType=CUSTOM_DATE&startDate=2026-12-01&endDate=2026-12-02&dimensions=DATE&columns=AD_SERVER_IMPRESSIONS&adUnitView=TOP_LEVEL&timeZoneType=PUBLISHER")).GetRowsThreadSafe(0);

            Assert.Equal("News", networks.Single()["displayName"]);
            // The two TSV data rows, 120 and 80, keep the header text as their column name.
            Assert.Equal(new[] { "120", "80" }, report.Select(r => r["Column.AD_SERVER_IMPRESSIONS"].ToString()));
            var job = api.Calls.Single(c => c.Body != null && c.Body.Contains("runReportJob"));
            Assert.Contains("<dateRangeType>CUSTOM_DATE</dateRangeType>", job.Body);
            // The end date 2026-12-02 reaches the job request as a date whose day element is 2.
            Assert.Contains("<day>2</day>", job.Body);
        }
    }

    [Fact]
    public void PqlRowsTakeEachValueByItsType()
    {
        using (new FakeApi(Answer))
        {
            var row = ConnectorFactoryTests.RunTable("GoogleAdManagerConnector", Query("PQL", "&pql=" + Web.UrlEncode("select Name, Id from Geo_Target"))).GetRowsThreadSafe(0).Single();

            Assert.Equal("Oslo", row["Name"]);
            Assert.Equal("42", row["Id"].ToString());
            // The DateValue year 2026, month 12, day 1 comes out day first as "1/12/2026"; the
            // text and number values come out as "Oslo" and 42.
            Assert.Equal("1/12/2026", row["Day"]);
        }
    }

    [Fact]
    public void AnEndDateBeforeTheStartDateIsRefusedBeforeAnyCall()
    {
        using (var api = new FakeApi(Answer))
        {
            var ex = Assert.ThrowsAny<System.Exception>(() => ConnectorFactoryTests.RunTable("GoogleAdManagerConnector", Query("Report",
                "&dateRangeType=CUSTOM_DATE&startDate=2026-12-02&endDate=2026-12-01&adUnitView=TOP_LEVEL&timeZoneType=PUBLISHER")));

            Assert.Contains("must not be before", ex.Message);
            // Once the dates are refused, no call is made at all, not even the token request.
            Assert.Empty(api.Calls);
        }
    }
}
