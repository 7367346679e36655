/*
 * Runs MailChimpConnectorV2 with a master-encrypted API key against a FakeApi that records every
 * call. The tests check the URLs built from the key's data-centre suffix, offset paging of lists
 * and how a list export's lines become rows.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;

/// <summary>
/// The MailChimp connector run by load URL against Marketing API answers that FakeApi serves.
/// </summary>
public class MailChimpConnectorV2Tests
{
    /// <summary>
    /// The default key ends in -us7, which the tests expect to select the us7 host.
    /// </summary>
    private static string Query(string table, string apiKey = "0123456789abcdef-us7")
        => "table=" + table + "&APIKeyEncrypted=" + Web.UrlEncode(QwcHelpers.MasterEncrypt(apiKey));

    [Fact]
    public void ListsArePagedByOffsetUntilTotalItemsAtTheKeysDataCentre()
    {
        // Each page holds one list and reports total_items 2, so the page at offset 300 is the
        // last.
        using (var api = new FakeApi(call => FakeApi.Reply(call.Url.Contains("offset=300")
                   ? "{\"lists\":[{\"id\":\"b2\",\"name\":\"Customers\",\"contact\":{\"city\":\"Bergen\"}}],\"total_items\":2}"
                   : "{\"lists\":[{\"id\":\"a1\",\"name\":\"Newsletter\",\"contact\":{\"city\":\"Oslo\"}}],\"total_items\":2}")))
        {
            var rows = ConnectorFactoryTests.RunTable("MailChimpConnectorV2", Query("Lists")).GetRowsThreadSafe(0);

            Assert.Equal(new[] { "Newsletter", "Customers" }, rows.Select(r => r["name"].ToString()));
            Assert.Equal("Bergen", rows[1]["contact_city"].ToString());
            // count=300 is the page size, and offset rises by that size, not by the one list
            // returned.
            Assert.Equal(new[] { "https://us7.api.mailchimp.com/3.0/lists?exclude_fields=_links&count=300&offset=0",
                                 "https://us7.api.mailchimp.com/3.0/lists?exclude_fields=_links&count=300&offset=300" },
                api.Calls.Select(c => c.Url));
        }
    }

    [Fact]
    public void TheListExportsLinesBecomeRowsUnderItsHeadingLine()
    {
        // One JSON array per line, the first being the headings; Email Address appears twice.
        const string export = "[\"Email Address\",\"First Name\",\"Email Address\"]\n[\"ola@example.com\",\"Ola\",\"x\"]\n[\"kari@example.com\",\"Kari\",\"y\"]\n";
        using (var api = new FakeApi(call => FakeApi.Reply(export, contentType: "text/plain")))
        {
            var writer = ConnectorFactoryTests.RunTable("MailChimpConnectorV2", Query("List") + "&listId=l1");

            var rows = writer.GetRowsThreadSafe(0);
            Assert.Equal(new[] { "Ola", "Kari" }, rows.Select(r => r["First Name"].ToString()));
            // The repeated heading's second column gets _1 appended.
            Assert.Equal("y", rows[1]["Email Address_1"].ToString());
            // The export goes to the export endpoint on the same data-centre host, with the key in
            // the query.
            Assert.Equal("https://us7.api.mailchimp.com/export/1.0/list/?output=xml&id=l1&apikey=0123456789abcdef-us7", api.Calls.Single().Url);
        }
    }

    [Fact]
    public void AKeyWithoutADataCentreAndAnExportErrorAreRefused()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{\"error\":\"Invalid list id\",\"code\":200}")))
        {
            var noDataCentre = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("MailChimpConnectorV2", Query("Lists", "0123456789abcdef")));
            var exportError = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("MailChimpConnectorV2", Query("List") + "&listId=nope"));

            Assert.Contains("does not contain -XX", noDataCentre.Message);
            Assert.Contains("Invalid list id", exportError.Message);
            // Only one call is recorded: the key without a data centre fails before any request,
            // and the export error comes from the single export call.
            Assert.Single(api.Calls);
        }
    }
}
