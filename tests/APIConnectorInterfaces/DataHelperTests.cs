/*
 * Tests DataHelper's JSON-to-XML conversion and its DataTable builders. JSON becomes an
 * XmlDocument rooted at DATA, with array items repeated as elements and names encoded into valid
 * XML. Node lists selected from that document then feed ConvertToDataTable with typed selectors,
 * FlattenToDataTable with path-named columns, or DuplicateXmlNodeTracker for de-duplication by an
 * id child.
 */
using System;
using System.Data;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using Xunit;

public class DataHelperTests
{
    private readonly DataHelper _helper = new DataHelper();

    [Fact]
    public void ArraysBecomeRepeatedElementsNamedAfterTheirProperty()
    {
        // The input uses unquoted property names, which the converter accepts.
        var doc = _helper.ConvertJsonToXml("{items: [{id: 1}, {id: 2}]}");

        Assert.Equal("DATA", doc.DocumentElement.Name);
        // Each array item becomes its own items element directly under DATA; the array gets no
        // wrapper element.
        Assert.Equal(2, doc.SafeSelectNodes("//DATA/items").Count);
    }

    [Fact]
    public void ATopLevelArrayIsWrappedUnderTheRoot()
    {
        var doc = _helper.ConvertJsonToXml("[{id: 1}, {id: 2}]");

        // A top-level array has no property name, so each item becomes a DATA element inside the
        // root DATA.
        Assert.Equal(2, doc.SafeSelectNodes("/DATA/DATA/id").Count);
    }

    [Fact]
    public void NamesThatAreNotValidXmlAreEncoded()
    {
        var doc = _helper.ConvertJsonToXml("{avatarUrls: {\"16x16\": \"u\", \"a:b\": 1}}");

        // A name starting with a digit has that digit encoded, so "16x16" becomes _x0031_6x16,
        // while "a:b" becomes a_b.
        Assert.Equal("u", doc.SelectSingleNode("DATA/avatarUrls/_x0031_6x16").InnerText);
        Assert.NotNull(doc.SelectSingleNode("DATA/avatarUrls/a_b"));
    }

    [Fact]
    public void EmptyInputGivesAnEmptyDataDocument()
    {
        var doc = _helper.ConvertJsonToXml("  ");

        // Whitespace-only input gives just the empty root element.
        Assert.Equal("<DATA />", doc.OuterXml);
    }

    [Fact]
    public void SelectorsGiveTypedColumnsAndAnUnparsableNumberIsNull()
    {
        var doc = _helper.ConvertJsonToXml("{r: [{n: \"12\"}, {n: \"abc\"}]}");
        var sel = new SelectorXPath("n") { Type = eDataType.Integer };

        using (var dt = _helper.ConvertToDataTable(doc.SafeSelectNodes("//r"), new[] { sel }))
        {
            // An Integer selector gives a long column, and the column tag keeps the selector's
            // data type.
            Assert.Equal(typeof(long), dt.Columns["n"].DataType);
            Assert.Equal(eDataType.Integer, dt.Columns["n"].EXT_GetDataColumnTag().DataType);
            Assert.Equal(12L, dt.Rows[0]["n"]);
            // "abc" cannot be parsed as a number, so the cell is DBNull instead of an error.
            Assert.Equal(DBNull.Value, dt.Rows[1]["n"]);
        }
    }

    [Fact]
    public void ADateIsParsedWithTheSelectorsFormatString()
    {
        var doc = _helper.ConvertJsonToXml("{r: {d: \"03/02/2021 14:05\"}}");
        var sel = new SelectorXPath("d") { Type = eDataType.Datetime, FormatString = "dd/MM/yyyy HH:mm" };

        using (var dt = _helper.ConvertToDataTable(doc.SafeSelectNodes("//r"), new[] { sel }))
        {
            // With the dd/MM/yyyy format, "03/02" means 3 February, not 2 March.
            Assert.Equal(new DateTime(2021, 2, 3, 14, 5, 0), dt.Rows[0]["d"]);
        }
    }

    [Fact]
    public void FlattenNamesColumnsByTheirPathJoinedWithUnderscore()
    {
        var doc = _helper.ConvertJsonToXml("{r: {id: 1, author: {name: \"x\"}, tags: [\"a\", \"b\"]}}");

        using (var dt = _helper.FlattenToDataTable(doc.SafeSelectNodes("//r")))
        {
            // Nested names are joined with '_' (author_name). Array items repeat the name: the
            // first is "tags" and the second "tags_1".
            Assert.Equal(new[] { "id", "author_name", "tags", "tags_1" }, new[] { dt.Columns[0].ColumnName, dt.Columns[1].ColumnName, dt.Columns[2].ColumnName, dt.Columns[3].ColumnName });
            Assert.Equal("b", dt.Rows[0]["tags_1"]);
        }
    }

    [Fact]
    public void TheTrackerKeepsOneNodePerId()
    {
        // Two of the three nodes share id 1, so two remain and one is counted as a duplicate; the
        // node without v still counts.
        var doc = _helper.ConvertJsonToXml("{r: [{id: 1, v: \"a\"}, {id: 1, v: \"b\"}, {id: 2}]}");
        var tracker = new DuplicateXmlNodeTracker("id");

        var uniques = tracker.GetUniques(doc.SafeSelectNodes("//r"));

        Assert.Equal(2, uniques.Count);
        Assert.Equal(1, tracker.DuplicateCount);
    }
}
