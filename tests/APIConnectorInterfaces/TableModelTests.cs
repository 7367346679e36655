/*
 * Exercises the table model one piece at a time, using the dummy writer, progress and settings
 * classes so no host is needed. The pieces are selectors reading values from an XML row built out
 * of JSON, a validation rule and the exception it raises, and a TableSet's required-parameter
 * check before it copies values. The last two are the listing of tables that share a linked table,
 * and raw output gathered into a single cell.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Dummy_Implementations;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Implementations;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using Xunit;

public class TableModelTests
{
    /// <summary>
    /// The converter puts the JSON under a DATA root with each array element as an items node, so
    /// the first items node is the first array entry, and its parent holds top-level properties
    /// such as account.
    /// </summary>
    private static XmlNode FirstItem(string json)
    {
        return Json.JsonToXml(json).SafeSelectNodes("DATA/items")[0];
    }

    [Fact]
    public void SelectorsEvaluateAgainstARowMadeFromJson()
    {
        var row = FirstItem("{\"account\":\"acme\",\"items\":[{\"@id\":\"7\",\"name\":\"first\",\"owner\":{\"login\":\"ann\"}}]}");

        Assert.Equal("first", new SelectorXPath("name").Evaluate(row, null));
        Assert.Equal("ann", new SelectorXPath("owner/login").Evaluate(row, null));
        // The "@id" key becomes an XML attribute, so the selector reads it with the @id path.
        Assert.Equal("7", new SelectorXPath("@id").Evaluate(row, null));
        Assert.Equal("acme", new SelectorXPath("../account").Evaluate(row, null));
        // When the path finds no node, the selector returns its DefaultValue.
        Assert.Equal("none", new SelectorXPath("missing") { DefaultValue = "none" }.Evaluate(row, null));
        // The row's owner has no name node, so the first path fails and the value comes from
        // XPath2.
        Assert.Equal("ann", new DualSelectorXPath { XPath = "owner/name", XPath2 = "owner/login" }.Evaluate(row, null));
        // A SelectorFunction computes its value by calling GetValue with the row, here
        // upper-casing the name node's text.
        Assert.Equal("FIRST", new SelectorFunction("upper") { GetValue = (n, _) => n.SelectSingleNode("name").InnerText.ToUpper() }.Evaluate(row, null));
    }

    [Fact]
    public void XPathSelectorsUseTheNamespaceManager()
    {
        var doc = new XmlDocument();
        doc.LoadXml("<r xmlns:s='urn:s3'><s:Contents><s:Key>a.txt</s:Key></s:Contents></r>");
        var nsm = new XmlNamespaceManager(doc.NameTable);
        nsm.AddNamespace("ns", "urn:s3");
        // Prefixes resolve by namespace URI, not by spelling, so the manager's ns prefix finds the
        // document's s:Contents nodes.
        var row = doc.SafeSelectNodes("r/ns:Contents", nsm)[0];

        Assert.Equal("a.txt", new SelectorXPath("ns:Key").Evaluate(row, nsm));
    }

    [Fact]
    public void ARuleRefusesABadValueWithTheMessageTheUserSees()
    {
        var p = new ParameterSimple("name") { Label = "Account name" }.AddValidationRule(new LengthValidationRule(5));
        p.Initialise(FileSystemAccess.NONE);

        // Worked number: "much too long" has 13 characters against a limit of 5, so it throws,
        // while "short" has exactly 5 and passes, so the limit is inclusive.
        var ex = Assert.Throws<APIConnectorInvalidParameterException>(() => p.Validate("much too long", false, FileSystemAccess.NONE));

        Assert.Equal("name", ex.ParameterKey);
        Assert.False(string.IsNullOrEmpty(ex.Message));
        p.Validate("short", false, FileSystemAccess.NONE);
    }

    [Fact]
    public void TableSetReportsAMissingRequiredParameterAndDoesNotCopyValues()
    {
        var apiKey = new ParameterSimple("apiKey") { Label = "API key" };
        var ts = new TableSet();
        ts.AddTableDefinition("Items").AsRequired(apiKey);
        apiKey.Settings = new DummySettingsStorer();
        apiKey.Initialise(FileSystemAccess.NONE);
        bool copied = false;
        // The request starts with no QueryParams, so apiKey gets no value and the required check
        // on Items fails.
        var request = new RequestPackage("Items", eEnvironment.DataRequest, false, new DummyTableWriter(), new DummyProgress(), null);

        // The callback runs only after validation succeeds, so copied stays false when the
        // exception is thrown.
        var ex = Assert.Throws<APIConnectorInvalidParameterException>(() =>
            ts.ValidateAndUpdateParameterCurrentValuesThreadSafe(request, () => copied = true));

        Assert.Equal("apiKey", ex.ParameterKey);
        Assert.False(copied);

        // Once the key is in the query, validation passes and the callback sees it already copied
        // into CurrentValue.
        request.QueryParams = new NameValueCollection { { "apiKey", "k-123" } };
        string value = null;
        ts.ValidateAndUpdateParameterCurrentValuesThreadSafe(request, () => value = apiKey.CurrentValue);
        Assert.Equal("k-123", value);
    }

    [Fact]
    public void TablesAndLinkedTablesListsEachTableOnce()
    {
        var ts = new TableSet();
        var linked = new TableDefinition("Details");
        ts.AddTableDefinition("Items").AddLinkedTable(linked);
        ts.AddTableDefinition("Others").AddLinkedTable(linked);

        // Details is linked from both tables but listed once, after the top-level tables in the
        // order they were added.
        Assert.Equal(new[] { "Items", "Others", "Details" }, ts.TablesAndLinkedTables.Select(t => t.Name));
        Assert.Same(linked, ts.FindInTopLevelOrLinked("Details"));
        // A second table with a name already used throws.
        Assert.Throws<QwcException>(() => ts.AddTableDefinition("Items"));
    }

    [Fact]
    public void RawWritesAreAppendedInOneRawCell()
    {
        var writer = new DummyTableWriter();
        var request = new RequestPackage("Raw", eEnvironment.DataRequest, false, writer, new DummyProgress(), null);

        // Each raw write appends to the same cell of row 0 and records the mime type, so the two
        // fragments join as "<a></a>".
        request.WriteRaw("<a>", "text/xml");
        request.WriteRaw("</a>", "text/xml");

        Assert.Equal("<a></a>", writer.MasterNotThreadSafe.Rows[0][CONSTS.RAW_Table_Column_Name]);
        Assert.Equal("text/xml", writer.GetRawMimeTypeThreadSafe());
        Assert.True(writer.MasterNotThreadSafe.EXT_GetIsRaw());
    }
}
