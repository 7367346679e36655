/*
 * Runs the OData connector's GetData and CanAuthenticate tables through
 * ConnectorFactoryTests.RunTable against Atom feeds that FakeApi serves. Entry builds one product
 * with an integer ID, a Name, a null Discontinued, a nested Address and a related Category link,
 * and Feed wraps entries with an optional next link. The tests check how entries become rows, how
 * next links are followed until maxResults, and how a bad service root, a JSON reply and a 401 are
 * reported.
 */
using System;
using System.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;

[Collection(FakeApi.Collection)]
public class ODataConnectorTests
{
    private const string Root = "https://services.example.org/Shop.svc";

    /// <summary>
    /// xml:base is the root plus a slash, so a relative next href such as "Products?$skiptoken=2"
    /// resolves to Root + "/Products?$skiptoken=2", as the second test expects.
    /// </summary>
    private static string Feed(string entries, string next = null) =>
        "<feed xml:base=\"" + Root + "/\" xmlns=\"http://www.w3.org/2005/Atom\" xmlns:d=\"http://schemas.microsoft.com/ado/2007/08/dataservices\" xmlns:m=\"http://schemas.microsoft.com/ado/2007/08/dataservices/metadata\">"
        + entries + (next == null ? "" : "<link rel=\"next\" href=\"" + next + "\" />") + "</feed>";

    /// <summary>
    /// The Category link is typed as an entry and its href stays relative, which is why rows carry
    /// it as Category_Entry with the value "Products(2)/Category".
    /// </summary>
    private static string Entry(int id, string name) =>
        "<entry><id>" + Root + "/Products(" + id + ")</id>"
        + "<link rel=\"http://schemas.microsoft.com/ado/2007/08/dataservices/related/Category\" type=\"application/atom+xml;type=entry\" title=\"Category\" href=\"Products(" + id + ")/Category\" />"
        + "<content type=\"application/xml\"><m:properties><d:ID m:type=\"Edm.Int32\">" + id + "</d:ID><d:Name>" + name + "</d:Name>"
        + "<d:Discontinued m:null=\"true\" /><d:Address><d:City>Oslo</d:City></d:Address></m:properties></content></entry>";

    [Fact]
    public void GetDataWritesEachEntrysPropertiesAndRelatedLinks()
    {
        // Every call gets the same two-entry feed, so the URL check below can only pass if all
        // calls went to one address.
        using (var api = new FakeApi(call => FakeApi.Reply(Feed(Entry(1, "Bread") + Entry(2, "Milk")), contentType: "application/atom+xml")))
        {
            var writer = ConnectorFactoryTests.RunTable("ODataConnector",
                "table=GetData&oDataServiceRoot=" + Web.UrlEncode(Root) + "&oDataResourcePath=Products&oDataQueryOptions=" + Web.UrlEncode("$orderby=Name asc"));

            var rows = writer.GetRowsThreadSafe(0);
            // ID is typed Edm.Int32 in the feed but is read back as the strings "1" and "2".
            Assert.Equal(new[] { "1", "2" }, rows.Select(r => (string)r["ID"]));
            Assert.Equal("Milk", rows[1]["Name"]);
            // m:null="true" becomes DBNull rather than an empty string.
            Assert.Equal(DBNull.Value, rows[0]["Discontinued"]);
            // A nested complex property is flattened into one column, with parent and child names
            // joined by an underscore.
            Assert.Equal("Oslo", rows[0]["Address_City"]);
            Assert.Equal("Products(2)/Category", rows[1]["Category_Entry"]);
            // The query options come after '?' encoded, with $ as %24 and the space as %20.
            Assert.Equal(Root + "/Products?%24orderby=Name%20asc", api.Calls.Select(c => c.Url).Distinct().Single());
        }
    }

    [Fact]
    public void GetDataFollowsNextLinksUntilMaxResults()
    {
        // Each page's next link points onward, so only maxResults can end the paging.
        using (var api = new FakeApi(call => FakeApi.Reply(call.Url.Contains("skiptoken")
            ? Feed(Entry(3, "Eggs") + Entry(4, "Salt"), "Products?$skiptoken=4")
            : Feed(Entry(1, "Bread") + Entry(2, "Milk"), "Products?$skiptoken=2"))))
        {
            var writer = ConnectorFactoryTests.RunTable("ODataConnector",
                "table=GetData&oDataServiceRoot=" + Web.UrlEncode(Root) + "&oDataResourcePath=Products&maxResults=3");

            // maxResults=3 keeps both rows of page one and only ID 3 of page two, and the second
            // page's next link is not followed, which is why only two distinct URLs were called.
            Assert.Equal(new[] { "1", "2", "3" }, writer.GetRowsThreadSafe(0).Select(r => (string)r["ID"]));
            Assert.Equal(new[] { Root + "/Products", Root + "/Products?$skiptoken=2" }, api.Calls.Select(c => c.Url).Distinct());
        }
    }

    [Fact]
    public void RefusesAServiceRootThatIsNeitherAUrlNorAFileAndAJsonFeedAndReportsAnApiError()
    {
        // No FakeApi is running here; the message shows the root already joined to the resource
        // path.
        var invalid = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("ODataConnector",
            "table=GetData&oDataServiceRoot=ftp%3A%2F%2Fshop&oDataResourcePath=Products"));
        Assert.Equal("Value for oDataServiceRoot 'ftp://shop/Products' is invalid.", invalid.Message);

        using (new FakeApi(call => FakeApi.Reply("{\"value\":[]}")))
        {
            var json = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("ODataConnector",
                "table=GetData&oDataServiceRoot=" + Web.UrlEncode(Root) + "&oDataResourcePath=Products"));
            // The reply carries no XML content type, and the connector refuses the JSON body
            // rather than parsing it.
            Assert.StartsWith("Expecting XML but got JSON", json.Message);
        }

        // For CanAuthenticate a 401 does not throw; it becomes one row with authenticated "false"
        // and an error message holding the status code.
        using (new FakeApi(call => FakeApi.Reply("<error>Unauthorized</error>", 401, "application/xml")))
        {
            var row = ConnectorFactoryTests.RunTable("ODataConnector",
                "table=CanAuthenticate&oDataServiceRoot=" + Web.UrlEncode(Root)).GetRowsThreadSafe(0).Single();
            Assert.Equal("false", row["authenticated"]);
            Assert.Contains("401", (string)row["error_message"]);
        }
    }
}
