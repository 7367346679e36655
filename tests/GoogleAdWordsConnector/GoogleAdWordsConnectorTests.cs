/*
 * Runs the AdWords connector's Customers and AWQL report tables against canned answers. Answer
 * gives a token for OAuth requests, a SOAP getCustomers reply for the customer service, an XML
 * report with one row per day for report downloads, and 404 for anything else. The second case
 * checks two refusals that happen before any request is sent.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;

/// <summary>
/// The AdWords connector as a load URL runs it: its SOAP services (WCF) and the report download answered by FakeApi.
/// </summary>
[Collection(FakeApi.Collection)]
public class GoogleAdWordsConnectorTests
{
    static GoogleAdWordsConnectorTests()
    {
        // Registered once before the class is first used; Answer expects the connector's SOAP and
        // report calls on this host.
        FakeApi.Redirect("https://adwords.google.com/");
    }

    private static string Query(string table, string more = "")
        => "connectorID=GoogleAdWordsConnector&table=" + table + more + "&" + ConnectorFactoryTests.RefreshToken("refresh-1");

    private static LocalHttpServer.Reply Answer(FakeApi.Call call)
    {
        if (call.Url.Contains("/oauth2/"))
            return FakeApi.Reply("{\"access_token\":\"access-1\",\"expires_in\":3600,\"token_type\":\"Bearer\"}");
        if (call.Url.EndsWith("/CustomerService"))
            return FakeApi.Reply(@"<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Body>
<getCustomersResponse xmlns='https://adwords.google.com/api/adwords/mcm/v201809'>
<rval><customerId>1234567890</customerId><currencyCode>EUR</currencyCode><dateTimeZone>Europe/Oslo</dateTimeZone><descriptiveName>Shop</descriptiveName><canManageClients>false</canManageClients><testAccount>true</testAccount></rval>
</getCustomersResponse></soap:Body></soap:Envelope>", 200, "text/xml; charset=utf-8");
        // Each report row holds its values as attributes named after the columns, so the clicks
        // column reads 7 and 9.
        if (call.Url.Contains("/reportdownload/"))
            return FakeApi.Reply(@"<?xml version='1.0' encoding='UTF-8'?><report><report-name name='Q'/><date-range date='Dec 1, 2026-Dec 2, 2026'/>
<table><columns><column name='day' display='Day'/><column name='clicks' display='Clicks'/></columns>
<row day='2026-12-01' clicks='7'/><row day='2026-12-02' clicks='9'/></table></report>", 200, "text/xml");
        return FakeApi.Reply("{}", 404);
    }

    /// <summary>
    /// The '&amp;' inside the query tests encoding: left unescaped in a form body, it would split
    /// the query into two fields.
    /// </summary>
    private const string Awql = "SELECT Date, Clicks FROM ACCOUNT_PERFORMANCE_REPORT WHERE CampaignName = 'Rock&Roll'";

    [Fact]
    public void CustomersAndAnAwqlReportGiveTheRowsOfTheAnswers()
    {
        using (var api = new FakeApi(Answer))
        {
            var customers = ConnectorFactoryTests.RunTable("GoogleAdWordsConnector", Query("Customers")).GetRowsThreadSafe(0);
            var report = ConnectorFactoryTests.RunTable("GoogleAdWordsConnector",
                Query("AdHocReportFromAWQL", "&clientCustomerId=1234567890&awqlQuery=" + Web.UrlEncode(Awql))).GetRowsThreadSafe(0);

            Assert.Equal("Shop", customers.Single()["descriptiveName"]);
            Assert.Equal("1234567890", customers.Single()["customerId"].ToString());
            Assert.Equal(new[] { "7", "9" }, report.Select(r => r["clicks"].ToString()));
            var download = api.Calls.Single(c => c.Url.Contains("/reportdownload/"));
            // The download body is parsed as a form, and its __rdquery field must give back the
            // whole query, '&' included.
            Assert.Equal(Awql, Web.ParseQueryString(download.Body, true)["__rdquery"]);
            Assert.Contains(api.Calls, c => c.Url.EndsWith("/CustomerService") && c.Body.Contains("getCustomers"));
        }
    }

    [Fact]
    public void AnXmlReportDefinitionMustAskForTheXmlFormatAndAMissingTokenIsRefused()
    {
        using (var api = new FakeApi(Answer))
        {
            // A report definition that asks for CSV, which the connector must refuse.
            var csv = "<reportDefinition><downloadFormat>CSV</downloadFormat></reportDefinition>";
            var ex = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("GoogleAdWordsConnector",
                Query("AdHocReportFromXML", "&clientCustomerId=1234567890&xmlReportDefinition=" + Web.UrlEncode(csv))));
            // The message names the XML download format the connector requires.
            Assert.Contains("<downloadFormat>XML</downloadFormat>", ex.Message);
            // This query has no refresh token.
            Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("GoogleAdWordsConnector", "connectorID=GoogleAdWordsConnector&table=Customers"));
            // Both refusals happen before any request, including the token request.
            Assert.Empty(api.Calls);
        }
    }
}
