/*
 * Checks the string, XML, query-string and enum extension helpers with small inputs that pin down
 * their edge cases. These are punctuation and case in letter comparison, a suffix counted inside a
 * length cap, node selection that yields an empty list rather than null, a match on both key and
 * value, and a query value unique to each response format.
 */
using System.Collections.Specialized;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using Xunit;

public class MyExtensionsTests
{
    /// <summary>
    /// The rows show that a hyphen is ignored, that case matters only when ignoreCase is false,
    /// that one extra letter breaks the match, and that two nulls count as the same while null and
    /// a string do not.
    /// </summary>
    [Theory]
    [InlineData("Content-Type", "contenttype", true, true)]
    [InlineData("canauthenticate", "CanAuthenticate", true, true)]
    [InlineData("canauthenticate", "CanAuthenticate", false, false)]
    [InlineData("X-Api-Key", "X-Api-Keys", true, false)]
    [InlineData(null, "a", true, false)]
    [InlineData(null, null, true, true)]
    public void AreSameLettersComparesLettersAndDigitsOnly(string a, string b, bool ignoreCase, bool expected)
    {
        // The helper is called as an extension on a, so the null rows reach it with a null
        // receiver instead of throwing here.
        Assert.Equal(expected, a.EXT_AreSameLetters(b, ignoreCase));
    }

    [Fact]
    public void CapLengthKeepsTheLimitIncludingTheSuffix()
    {
        // Worked number: a limit of 10 with a three-character suffix leaves seven characters of
        // text, "abcdefg" plus "..." for ten in all.
        Assert.Equal("abcdefg...", "abcdefghijklmnop".EXT_CapLength(10, "..."));
        // A string already within the limit comes back unchanged, with no suffix.
        Assert.Equal("short", "short".EXT_CapLength(10, "..."));
    }

    [Fact]
    public void SafeSelectNodesNeverReturnsNull()
    {
        var doc = new XmlDocument();
        doc.LoadXml("<DATA><items><id>1</id></items><items><id>x</id></items></DATA>");

        var items = doc.SafeSelectNodes("DATA/items");

        Assert.Equal(2, items.Count);
        // Both an unmatched path and a null node give an empty list, so a caller can loop over the
        // result without a null check.
        Assert.Empty(doc.SafeSelectNodes("DATA/missing"));
        Assert.Empty(((XmlNode)null).SafeSelectNodes("DATA"));
        Assert.Equal(1, items[0].SelectSingleNode("id").EXT_ParseInnerTextAsInt());
        // "x" is not an integer, so the parse gives null rather than throwing.
        Assert.Null(items[1].SelectSingleNode("id").EXT_ParseInnerTextAsInt());
    }

    [Fact]
    public void CaseInsensitiveMatchLooksAtKeyAndValue()
    {
        var query = new NameValueCollection { { "EncryptUrl", "TRUE" } };

        // The stored "TRUE" matches the asked "true", so the value is compared without case as
        // well as the key.
        Assert.True(query.EXT_CaseInsensitiveMatch("encrypturl", "true"));
        Assert.False(query.EXT_CaseInsensitiveMatch("encrypturl", "false"));
    }

    [Fact]
    public void EveryResponseFormatHasItsOwnQueryValue()
    {
        var seen = new System.Collections.Generic.HashSet<string>();
        // Distinct drops enum names that share one numeric value, which GetValues would list
        // twice. HashSet.Add returns false on a repeated query value, which fails the assertion
        // with the format named.
        foreach (var f in System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Cast<eResponseFormat>(System.Enum.GetValues(typeof(eResponseFormat)))))
            Assert.True(seen.Add(f.EXT_ToQueryParam()), f + " shares its query value");
    }
}
