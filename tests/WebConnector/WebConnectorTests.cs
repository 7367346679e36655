/*
 * Runs the generic web connector through RunTable with the target url in the load URL, while
 * FakeApi serves fixed JSON or XML bodies and records the calls. The tests cover turning a JSON
 * array into rows and filtering them by XPath, skipping a cookie entry that has no '=', XML rows
 * selected by XPath with a POST body, namespace prefixes in an XPath, and the refusals: a missing
 * url, a localhost url, an HTTP 500 answer, and a disk path outside the allowed ones.
 */
using System.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using Xunit;

/// <summary>
/// The web connector run by load URL against API bodies that FakeApi serves.
/// </summary>
public class WebConnectorTests
{
    [Fact]
    public void JsonToTableTurnsAJsonArrayIntoRowsAndAnXPathPicksTheRowsAndAnEmptyCookieEntryIsSkipped()
    {
        // Two objects, so an unfiltered JsonToTable is expected to give two rows.
        const string json = "[{\"id\":1,\"name\":\"Oslo\"},{\"id\":2,\"name\":\"Bergen\"}]";
        using (var api = new FakeApi(call => FakeApi.Reply(json)))
        {
            var all = ConnectorFactoryTests.RunTable("WebConnector", "table=JsonToTable&url=" + Web.UrlEncode("https://api.example.com/cities"));
            // The XPath selects among the array elements as DATA nodes; the filter id=2 keeps only
            // the second.
            var picked = ConnectorFactoryTests.RunTable("WebConnector", "table=JsonToTable&xpath=" + Web.UrlEncode("//DATA[id=2]")
                + "&url=" + Web.UrlEncode("https://api.example.com/cities"));

            Assert.Equal(new[] { "Oslo", "Bergen" }, all.GetRowsThreadSafe(0).Select(r => r["name"].ToString()));
            Assert.Equal("Bergen", picked.GetRowsThreadSafe(0).Single()["name"].ToString());

            // A trailing separator leaves an entry without '=', which is skipped.
            var withCookies = ConnectorFactoryTests.RunTable("WebConnector", "table=JsonToTable&cookies=" + Web.UrlEncode("a=1, ")
                + "&url=" + Web.UrlEncode("https://api.example.com/cities"));

            Assert.Equal(new[] { "Oslo", "Bergen" }, withCookies.GetRowsThreadSafe(0).Select(r => r["name"].ToString()));
            // All three runs are GET, since no verb is given.
            Assert.All(api.Calls, c => Assert.Equal(eHTTPMethod.GET, c.Method));
        }
    }

    [Fact]
    public void RawXmlToTableSelectsTheXPathsNodesAndPostSendsTheBodyAndAPrefixedXPathReadsXmlWithSixNamespaces()
    {
        const string xml = "<feed><item><title>A</title></item><item><title>B</title></item></feed>";
        using (var api = new FakeApi(call => FakeApi.Reply(xml, contentType: "application/xml")))
        {
            // data=q%3D1 decodes to the body q=1, sent with verb POST; /feed/item selects both
            // items, and their title child becomes a column.
            var writer = ConnectorFactoryTests.RunTable("WebConnector", "table=RawXmlToTable&verb=POST&data=q%3D1&xpath=" + Web.UrlEncode("/feed/item")
                + "&url=" + Web.UrlEncode("https://api.example.com/feed"));

            Assert.Equal(new[] { "A", "B" }, writer.GetRowsThreadSafe(0).Select(r => r["title"].ToString()));
            var call = api.Calls.Single();
            Assert.Equal(eHTTPMethod.POST, call.Method);
            Assert.Equal("q=1", call.Body);
        }

        // Prefixes a to e go to the first five declared namespaces; a sixth gets none.
        const string namespaced = "<feed xmlns:n1=\"urn:1\" xmlns:n2=\"urn:2\" xmlns:n3=\"urn:3\" xmlns:n4=\"urn:4\" xmlns:n5=\"urn:5\" xmlns:n6=\"urn:6\">"
            + "<n1:item><title>A</title></n1:item><n1:item><title>B</title></n1:item></feed>";
        using (new FakeApi(call => FakeApi.Reply(namespaced, contentType: "application/xml")))
        {
            // The prefix a maps to n1, the first declared namespace, so both n1:item elements
            // match.
            var writer = ConnectorFactoryTests.RunTable("WebConnector", "table=RawXmlToTable&xpath=" + Web.UrlEncode("/feed/a:item")
                + "&url=" + Web.UrlEncode("https://api.example.com/feed"));

            Assert.Equal(new[] { "A", "B" }, writer.GetRowsThreadSafe(0).Select(r => r["title"].ToString()));
        }
    }

    [Fact]
    public void AMissingUrlALocalhostUrlAndAnApiErrorAreRefused()
    {
        // Every call gets a 500 with an error body.
        using (var api = new FakeApi(call => FakeApi.Reply("{\"error\":\"down\"}", 500)))
        {
            // The url is missing here and points at localhost in the next run; both are refused
            // before any request.
            var missing = Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("WebConnector", "table=JsonToTable"));
            var local = Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("WebConnector", "table=RawResponse&url=" + Web.UrlEncode("http://localhost/x")));
            var down = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("WebConnector", "table=JsonToTable&url=" + Web.UrlEncode("https://api.example.com/down")));

            Assert.Equal("url", missing.ParameterKey);
            Assert.Equal("Access to localhost is denied", local.Message);
            // The HTTP status code appears in parentheses in the message.
            Assert.Contains("(500)", down.Message);
            // Only the run against the failing URL reached the server.
            Assert.Single(api.Calls);
        }
    }

    [Fact]
    public void SaveToDiskOutsideTheAllowedPathsReportsTheRefusalAsARow()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{}")))
        {
            // The file location is outside the allowed paths, so the refusal comes back as a row
            // with action set to An error occurred instead of an exception, and the url is never
            // fetched.
            var writer = ConnectorFactoryTests.RunTable("WebConnector", "table=SaveToDisk&fileLocation=" + Web.UrlEncode("/tmp/webconnector-test.json")
                + "&url=" + Web.UrlEncode("https://api.example.com/x"));

            var row = writer.GetRowsThreadSafe(0).Single();
            Assert.Equal("An error occurred", row["action"]);
            Assert.Empty(api.Calls);
        }
    }
}
