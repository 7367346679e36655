/*
 * Covers helpers in APIConnectorInterfaces. It checks Json reading and writing, and XML documents
 * that do not expand external file entities and that strip invalid characters. It also checks
 * round trips of the standard date formats and the censoring of sensitive URL parameters.
 */
using System;
using System.IO;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;
using Xunit;

public class HelpersTests
{
    /// <summary>
    /// Token is private and nested, so FromJson has to fill a non-public type; the unknown field in
    /// the input is ignored.
    /// </summary>
    private class Token
    {
        public string access_token { get; set; }
        public int? expires_in { get; set; }
    }

    [Fact]
    public void FromJsonFillsANonPublicClassAndToJsonWritesItBack()
    {
        var token = Json.FromJson<Token>("{\"access_token\":\"abc\",\"expires_in\":3600,\"unknown\":true}");

        Assert.Equal("abc", token.access_token);
        Assert.Equal(3600, token.expires_in);
        Assert.Equal("abc", Json.FromJson<Token>(Json.ToJson(token)).access_token);
        Assert.True(Json.IsJson("[1,2]"));
        Assert.False(Json.IsJson("<xml/>"));
    }

    [Fact]
    public void SafeXmlDocumentDoesNotReadExternalEntities()
    {
        string secretFile = Path.GetTempFileName();
        File.WriteAllText(secretFile, "SECRET");
        try
        {
            var doc = Xml.CreateSafeXmlDocument();
            // The DOCTYPE declares an entity that points at the temp file. A document that
            // expanded it would put the file's text into InnerText.
            string xml = "<!DOCTYPE d [<!ENTITY e SYSTEM \"file://" + secretFile + "\">]><d>&e;</d>";
            try
            {
                doc.LoadXml(xml);
                Assert.DoesNotContain("SECRET", doc.InnerText);
            }
            catch (System.Xml.XmlException)
            {
                // Refusing the document is safe too.
            }
        }
        finally
        {
            File.Delete(secretFile);
        }
    }

    [Fact]
    public void InvalidXmlCharactersAreStrippedBeforeLoading()
    {
        var doc = Xml.CreateSafeXmlDocumentEx();
        doc.SanitiseAndLoad("<a>ok\u0001</a>", new AdditionalInfo { { "url", "http://localhost/" } });
        Assert.Equal("ok", doc.DocumentElement.InnerText);
    }

    [Theory]
    [InlineData(CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING)]
    [InlineData(CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET)]
    [InlineData(CONSTS.FormatStrings.DATE_FORMAT_STRING)]
    [InlineData(CONSTS.FormatStrings.UNAMBIGUOUS_DATE_TIME_FORMAT_STRING)]
    public void StandardDateStringsRoundTrip(string format)
    {
        // Milliseconds and UTC give the formats with milliseconds and a zero offset something to
        // keep.
        var when = new DateTime(2024, 3, 5, 14, 7, 9, 250, DateTimeKind.Utc);
        string text = when.EXT_ToStringInvariant(format);

        // Comparing formatted text rather than DateTime values lets formats that drop the time or
        // milliseconds still round-trip.
        Assert.Equal(text, text.ParseStandardDateString().EXT_ToStringInvariant(format));
    }

    [Fact]
    public void SensitiveUrlParametersAreCensored()
    {
        // access_token must be hidden while the page parameter is left unchanged.
        string censored = StringHelpers.CensorCommonSensitiveUrlParams("https://api.example.com/x?access_token=abc123&page=2");

        Assert.DoesNotContain("abc123", censored);
        Assert.Contains("page=2", censored);
    }
}
