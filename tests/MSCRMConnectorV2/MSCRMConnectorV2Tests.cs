/*
 * Runs MSCRMConnectorV2 against a FakeApi that answers token requests to the Microsoft login host
 * with an access token and every other request with a fixed reply. Each run takes its ConnectorCfg
 * from Saved, so the connector has a stored refresh token to exchange. The first test checks that
 * FetchXML pages are posted inside $batch requests and that one page's paging cookie goes into the
 * next fetch. The second checks parameter refusals and how a service error reaches the exception.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;

[Collection(FakeApi.Collection)]
public class MSCRMConnectorV2Tests
{
    private const string Org = "https://contoso.crm4.dynamics.com";
    private const string Fetch = "<fetch><entity name='account'><attribute name='name' /><attribute name='industrycode' /></entity></fetch>";

    /// <summary>
    /// The refresh token is stored master-encrypted under oauth2_encrypted_refresh_token, beside
    /// the base URL and prompt that Query also passes.
    /// </summary>
    private static ConnectorCfg Saved(string refreshToken) =>
        SavedSettings.Cfg("baseUrl", Org, "prompt", "consent", "oauth2_encrypted_refresh_token", QwcHelpers.MasterEncrypt(refreshToken));

    private static string Query(string table, string more = "") => "table=" + table + "&baseUrl=" + Web.UrlEncode(Org) + "&prompt=consent" + more;

    /// <summary>
    /// Wraps JSON as a one-part multipart/mixed batch: boundary, part headers, an embedded HTTP/1.1
    /// 200 with JSON headers, the body and the closing boundary, which must match the content
    /// type's boundary.
    /// </summary>
    private static LocalHttpServer.Reply Batch(string json) => FakeApi.Reply(
        "--batchresponse_1\r\nContent-Type: application/http\r\nContent-Transfer-Encoding: binary\r\n\r\nHTTP/1.1 200 OK\r\nContent-Type: application/json; odata.metadata=minimal\r\nOData-Version: 4.0\r\n\r\n"
        + json + "\r\n--batchresponse_1--\r\n", contentType: "multipart/mixed; boundary=batchresponse_1");

    [Fact]
    public void FetchXmlPostsEachPageInABatchAndPassesThePagingCookieOn()
    {
        // The cookie's pagingcookie value is percent-encoded twice; the last assertion expects it
        // fully decoded as the second fetch's paging-cookie attribute.
        const string page1 = "{\"@Microsoft.Dynamics.CRM.fetchxmlpagingcookie\":\"<cookie pagenumber=\\\"2\\\" pagingcookie=\\\"%253ccookie%2520page%253d%25221%2522%253e%253c%252fcookie%253e\\\" istracking=\\\"False\\\" />\","
            + "\"value\":[{\"@odata.etag\":\"W/1\",\"name\":\"Fourth Coffee\",\"industrycode\":1,\"industrycode@OData.Community.Display.V1.FormattedValue\":\"Accounting\"}]}";
        const string page2 = "{\"value\":[{\"@odata.etag\":\"W/2\",\"name\":\"Litware\",\"industrycode\":2,\"industrycode@OData.Community.Display.V1.FormattedValue\":\"Agriculture\"}]}";
        // Batches containing page%3D%221%22, the encoded page="1", get the first page; any other
        // gets the last page, which has no cookie, so paging stops.
        using (var api = new FakeApi(call => call.Url.StartsWith("https://login.microsoftonline.com/")
                ? FakeApi.Reply("{\"access_token\":\"A\",\"refresh_token\":\"R2\",\"expires_in\":3600}")
                : Batch(call.Body.Contains("page%3D%221%22") ? page1 : page2)))
        {
            var rows = ConnectorFactoryTests.RunTable("MSCRMConnectorV2",
                Query("FetchXML", "&entitySetName=accounts&fetchXML=" + Web.UrlEncode(Fetch)), cfg: Saved("R-crm")).GetRowsThreadSafe(0);

            Assert.Equal(new[] { "Fourth Coffee", "Litware" }, rows.Select(r => (string)r["name"]));
            Assert.Equal("Agriculture", rows[1]["industrycode_FormattedValue"]);
            // For each distinct batch body, takes the text between fetchXml= (9 characters) and "
            // HTTP/1.1", URL-decodes it and parses it as the FetchXML sent.
            var fetches = api.Calls.Where(c => c.Url == Org + "/api/data/v9.0/$batch").Select(c => c.Body).Distinct().Select(body =>
            {
                Assert.Contains("GET " + Org + "/api/data/v9.0/accounts?fetchXml=", body);
                int from = body.IndexOf("fetchXml=") + 9;
                return System.Xml.Linq.XElement.Parse(Web.UrlDecode(body.Substring(from, body.IndexOf(" HTTP/1.1") - from)));
            }).ToList();
            // Two page numbers mean two fetches, the second carrying the first page's cookie.
            Assert.Equal(new[] { "1", "2" }, fetches.Select(f => (string)f.Attribute("page")).Distinct());
            Assert.Equal("<cookie page=\"1\"></cookie>", (string)fetches.Last().Attribute("paging-cookie"));
        }
    }

    [Fact]
    public void RefusesAnEntitySetNameOutsideItsPatternAndABaseUrlThatIsNotWebAndReportsTheServicesError()
    {
        var name = Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("MSCRMConnectorV2",
            Query("FetchXML", "&entitySetName=accounts%3Fx&fetchXML=" + Web.UrlEncode(Fetch)), cfg: Saved("R-crm")));
        Assert.Contains("Entity set name can only consist of alpha-numeric and underscore characters", name.Message);
        // Replaces the encoded base URL with an ftp one, which is refused as a parameter.
        Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("MSCRMConnectorV2",
            Query("ListEntities").Replace(Web.UrlEncode(Org), "ftp%3A%2F%2Fcontoso"), cfg: Saved("R-crm")));

        using (new FakeApi(call => call.Url.StartsWith("https://login.microsoftonline.com/")
                ? FakeApi.Reply("{\"access_token\":\"A\",\"expires_in\":3600}")
                : FakeApi.Reply("{\"error\":{\"code\":\"0x80040220\",\"message\":\"Principal user is missing prvReadAccount privilege\"}}", 403)))
        {
            var ex = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("MSCRMConnectorV2",
                Query("FetchXML", "&entitySetName=accounts&fetchXML=" + Web.UrlEncode(Fetch)), cfg: Saved("R-denied")));
            // The exception message ends with the service's own error message after a space.
            Assert.EndsWith(" Principal user is missing prvReadAccount privilege", ex.Message);
        }
    }
}
