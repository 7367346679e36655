/*
 * Runs the MSCRMConnector against a FakeApi bound to the organisation host, which answers every
 * call with one JSON body of WhoAmI data, a version and account records. RunTable's rows for table
 * 0 are then checked column by column. Being in FakeApi's collection, these tests do not run in
 * parallel with other classes of that collection. The cases cover FetchXML columns, the maxRows
 * cut and connection strings that are refused or cannot reach the host.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;

[Collection(FakeApi.Collection)]
public class MSCRMConnectorTests
{
    private const string Host = "contoso.crm.dynamics.com";
    /// <summary>
    /// ROWS is replaced by comma-joined account objects, so one template serves any number of
    /// records.
    /// </summary>
    private const string Records = "{\"WhoAmI\":{\"UserId\":\"11111111-0000-0000-0000-000000000001\",\"BusinessUnitId\":\"22222222-0000-0000-0000-000000000002\",\"OrganizationId\":\"33333333-0000-0000-0000-000000000003\"},\"Version\":\"9.2.24.1\",\"Records\":{\"account\":[ROWS]}}";

    /// <summary>
    /// One account whose id, phone and option value come from n; revenue, industrycode and
    /// primarycontactid are a Money, an OptionSetValue and an EntityReference, the three shapes the
    /// first test expects split into columns.
    /// </summary>
    private static string Account(int n, string name) =>
        "{\"accountid\":\"aaaaaaaa-0000-0000-0000-" + n.ToString("000000000000") + "\",\"name\":\"" + name + "\",\"telephone1\":\"555-" + n + "\",\"revenue\":{\"Money\":1000.5,\"Formatted\":\"$1,000.50\"},"
        + "\"industrycode\":{\"OptionSetValue\":" + n + ",\"Formatted\":\"Industry " + n + "\"},\"primarycontactid\":{\"EntityReference\":\"contact\",\"Id\":\"cccccccc-0000-0000-0000-000000000001\",\"Name\":\"Yvonne McKay\"}}";

    /// <summary>
    /// The whole connection string is encrypted then URL-encoded; more is appended unchanged, so it
    /// must already be encoded and start with &amp;.
    /// </summary>
    private static string Query(string table, string connectionString, string more = "") =>
        "table=" + table + "&connectionString=" + Web.UrlEncode(QwcHelpers.MasterEncrypt(connectionString)) + more;

    private const string Connection = "AuthType=Office365;Url=https://" + Host + ";Username=ann@contoso.com;Password=secret";
    /// <summary>
    /// Leaves out telephone1 so the first test can check that only the named attributes become
    /// columns.
    /// </summary>
    private const string Fetch = "<fetch><entity name='account'><attribute name='name' /><attribute name='revenue' /><attribute name='industrycode' /><attribute name='primarycontactid' /><order attribute='name' /></entity></fetch>";

    [Fact]
    public void FetchXmlTurnsEachRecordsValuesLookupsAndOptionsIntoColumns()
    {
        // The fake returns account 2 before account 1, yet the rows come back in name order as the
        // fetch's order element asks.
        using (var api = new FakeApi(call => FakeApi.Reply(Records.Replace("ROWS", Account(2, "Litware") + "," + Account(1, "Fourth Coffee"))), Host))
        {
            var rows = ConnectorFactoryTests.RunTable("MSCRMConnector", Query("FetchXML", Connection, "&fetchXML=" + Web.UrlEncode(Fetch))).GetRowsThreadSafe(0);

            Assert.Equal(new[] { "Fourth Coffee", "Litware" }, rows.Select(r => (string)r["name"]));
            // An option set gives its number under the attribute name and its text under the name
            // plus _Formatted.
            Assert.Equal("Industry 2", rows[1]["industrycode_Formatted"]);
            Assert.Equal("2", rows[1]["industrycode"].ToString());
            Assert.Equal("1000.5", rows[0]["revenue"].ToString());
            // A lookup is split into _Name and _LogicalName columns, the latter from the
            // reference's entity name.
            Assert.Equal("Yvonne McKay", rows[0]["primarycontactid_Name"]);
            Assert.Equal("contact", rows[0]["primarycontactid_LogicalName"]);
            Assert.False(rows[0].Table.Columns.Contains("telephone1"));
            Assert.Equal("https://" + Host + "/XRMServices/2011/Organization.svc", api.Calls.Select(c => c.Url).Distinct().Single());
            // With all-attributes the same records also yield telephone1, still in name order.
            var all = ConnectorFactoryTests.RunTable("MSCRMConnector", Query("FetchXML", Connection, "&fetchXML=" + Web.UrlEncode("<fetch><entity name='account'><all-attributes /><order attribute='name' /></entity></fetch>"))).GetRowsThreadSafe(0);
            Assert.Equal(new[] { "555-1", "555-2" }, all.Select(r => (string)r["telephone1"]));
        }
    }

    [Fact]
    public void FetchXmlPagesThroughTheRecordsUntilMaxRows()
    {
        // 5003 accounts, one more than maxRows; the four-digit padded names keep name order equal
        // to number order.
        var accounts = string.Join(",", Enumerable.Range(1, 5003).Select(n => Account(n, "Account " + n.ToString("0000"))));
        using (new FakeApi(call => FakeApi.Reply(Records.Replace("ROWS", accounts)), Host))
        {
            var writer = ConnectorFactoryTests.RunTable("MSCRMConnector", Query("FetchXML", Connection, "&maxRows=5002&fetchXML=" + Web.UrlEncode(Fetch)));

            var names = writer.GetRowsThreadSafe(0).Select(r => (string)r["name"]).ToList();
            Assert.Equal(5002, names.Count);
            // The last row is account 5002, so exactly maxRows rows are kept and the extra record
            // is dropped.
            Assert.Equal("Account 5002", names.Last());
        }
    }

    [Fact]
    public void RefusesConnectionStringsTheCheckerRejectsAndReportsAnUnreachableOrganisation()
    {
        // These three cases run without a FakeApi and each fails with an APIConnectorException
        // naming the rule broken.
        var key = Assert.ThrowsAny<APIConnectorException>(() => ConnectorFactoryTests.RunTable("MSCRMConnector", Query("CanAuthenticate", Connection + ";Timeout=00:10:00")));
        Assert.Contains("The connection string cannot contain 'Timeout'", key.Message);
        var authType = Assert.ThrowsAny<APIConnectorException>(() => ConnectorFactoryTests.RunTable("MSCRMConnector", Query("CanAuthenticate", Connection.Replace("Office365", "OAuth"))));
        Assert.Contains("The authentication type 'OAuth' is not supported", authType.Message);
        var local = Assert.ThrowsAny<APIConnectorException>(() => ConnectorFactoryTests.RunTable("MSCRMConnector", Query("CanAuthenticate", Connection.Replace(Host, "localhost"))));
        Assert.Contains("must not point to localhost", local.Message);

        // A 404 from the host is not thrown but reported as a CanAuthenticate row with Status
        // Error.
        using (new FakeApi(call => FakeApi.Reply("{\"error\":\"no such organisation\"}", 404), Host))
        {
            var row = ConnectorFactoryTests.RunTable("MSCRMConnector", Query("CanAuthenticate", Connection)).GetRowsThreadSafe(0).Single();
            Assert.Equal("Error", row["Status"]);
            Assert.StartsWith("Could not authenticate with server, LastCrmError=Unable to connect to CRM:", (string)row["Error"]);
        }
    }
}
