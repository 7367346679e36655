/*
 * Declares column layouts that turn records from the AYLIEN news service into flat, typed table
 * rows. Each list is a sequence of selectors. Most are SelectorXPath entries that read a path
 * relative to one record, such as "source/scopes/level", and give the value a column name and an
 * eDataType. Date-time columns also get a shared format string, and URL columns get
 * LinkColumnRenderer.Global. Keywords and hashtags come from SelectorCreator.ConcatenateToCsv
 * instead of a plain path. News gives the widest layout, with source, social-share and sentiment
 * details. NewsStory adds the article body, and NewsTimeSeries and NewsTrends hold two columns
 * each.
 */
using System.Collections.Generic;

using static APIConnectorInterfaces.CONSTS;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Rendering;
using APIConnectorInterfaces.Tables_and_Data.Sels;


namespace AYLIEN_NewsConnector
{
    /// <summary>
    /// The layouts are internal static fields holding mutable List instances, so every caller gets
    /// the same objects, and any Add, Remove or property change made by one caller is seen by all
    /// the others. Nested paths are flattened into column names joined by underscores, for example
    /// "social_shares_count/reddit/count" becomes "reddit_count". A few names use camel case
    /// instead, such as charactersCount and publishedAt. The same column names (id, title,
    /// author_id, author_name, language, publishedAt, permalink) repeat across News and NewsStory.
    /// Renaming one of them in a single list makes that list's output differ from the others for
    /// the same field.
    /// </summary>
    class SELS
    {
        /// <summary>
        /// C# runs static field initializers in the order they appear in the text. This field is
        /// initialized before the lists below, so every FormatString = DateTimeFormat inside them
        /// reads the assigned value. If the field were moved below any list, that list would
        /// capture null and its date-time columns would have no format string. Every selector in
        /// this class typed eDataType.DateTime uses this one format: the four social fetched_at
        /// columns and each publishedAt column. Changing the format therefore changes how all of
        /// them are parsed or shown at once. It is readonly, so it cannot be swapped after type
        /// initialization.
        /// </summary>
        private static readonly string DateTimeFormat = FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET;
        


        // AYLIEN NEWS SERVICE

        internal static List<Selector> News = new List<Selector>
        {
            new SelectorXPath {XPath = "id", Name = "id", Type = eDataType.Integer},
            new SelectorXPath {XPath = "title", Name = "title", Type = eDataType.String},
            new SelectorXPath {XPath = "source/id", Name = "source_id", Type = eDataType.Integer},
            new SelectorXPath {XPath = "source/name", Name = "source_name", Type = eDataType.String},
            new SelectorXPath {XPath = "source/description", Name = "source_description", Type = eDataType.String},
            new SelectorXPath {XPath = "source/links_in_count", Name = "source_links_in_count", Type = eDataType.Integer},
            new SelectorXPath
            {
                XPath = "source/home_page_url",
                Name = "source_home_page_url",
                Renderer = LinkColumnRenderer.Global,
                Type = eDataType.String
            },
            new SelectorXPath {XPath = "source/domain", Name = "source_domain", Type = eDataType.String},
            new SelectorXPath
            {
                XPath = "source/locations/country",
                Name = "location_country",
                Type = eDataType.String
            },
            new SelectorXPath {XPath = "source/scopes/country", Name = "scope_country", Type = eDataType.String},
            new SelectorXPath {XPath = "source/scopes/level", Name = "scope_level", Type = eDataType.String},
            new SelectorXPath {XPath = "author/id", Name = "author_id", Type = eDataType.Integer},
            new SelectorXPath {XPath = "author/name", Name = "author_name", Type = eDataType.String},
            SelectorCreator.ConcatenateToCsv("keywords", "keywords", eDataType.String),
            SelectorCreator.ConcatenateToCsv("hashtags", "hashtags", eDataType.String),
            new SelectorXPath
            {
                XPath = "characters_count",
                Name = "charactersCount",
                Type = eDataType.Integer
            },
            new SelectorXPath
            {
                XPath = "words_count",
                Name = "wordsCount",
                Type = eDataType.Integer
            },
            new SelectorXPath
            {
                XPath = "sentences_count",
                Name = "sentencesCount",
                Type = eDataType.Integer
            },
            new SelectorXPath
            {
                XPath = "paragraphs_count",
                Name = "paragraphsCount",
                Type = eDataType.Integer
            },
            new SelectorXPath
            {
                XPath = "social_shares_count/facebook/count",
                Name = "facebook_count",
                Type = eDataType.Integer
            },
            new SelectorXPath
            {
                XPath = "social_shares_count/facebook/fetched_at",
                Name = "facebook_fetched_at",
                Type = eDataType.DateTime,
                FormatString = DateTimeFormat
            },
            new SelectorXPath
            {
                XPath = "social_shares_count/google_plus/count",
                Name = "google_plus_count",
                Type = eDataType.Integer
            },
            new SelectorXPath
            {
                XPath = "social_shares_count/google_plus/fetched_at",
                Name = "google_plus_fetched_at",
                Type = eDataType.DateTime,
                FormatString = DateTimeFormat
            },
            new SelectorXPath
            {
                XPath = "social_shares_count/linkedin/count",
                Name = "linkedin_count",
                Type = eDataType.Integer
            },
            new SelectorXPath
            {
                XPath = "social_shares_count/linkedin/fetched_at",
                Name = "linkedin_fetched_at",
                Type = eDataType.DateTime,
                FormatString = DateTimeFormat
            },
            new SelectorXPath {XPath = "social_shares_count/reddit/count", Name = "reddit_count", Type = eDataType.Integer},
            new SelectorXPath
            {
                XPath = "social_shares_count/reddit/fetched_at",
                Name = "reddit_fetched_at",
                Type = eDataType.DateTime,
                FormatString = DateTimeFormat
            },
            new SelectorXPath {XPath = "sentiment/title/polarity", Name = "sentiment_title_polarity", Type = eDataType.String},
            new SelectorXPath {XPath = "sentiment/title/score", Name = "sentiment_title_score", Type = eDataType.Float},
            new SelectorXPath {XPath = "sentiment/body/polarity", Name = "sentiment_body_polarity", Type = eDataType.String},
            new SelectorXPath {XPath = "sentiment/body/score", Name = "sentiment_body_score", Type = eDataType.Float},
            new SelectorXPath {XPath = "language", Name = "language", Type = eDataType.String},
            new SelectorXPath {XPath = "published_at", Name = "publishedAt", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath
            {
                XPath = "links/permalink",
                Name = "permalink",
                Renderer = LinkColumnRenderer.Global,
                Type = eDataType.String
            }
        };


        // AYLIEN NEWS SERVICE

        internal static List<Selector> NewsStory = new List<Selector>
        {
            new SelectorXPath {XPath = "id", Name = "id", Type = eDataType.Integer},
            new SelectorXPath {XPath = "title", Name = "title", Type = eDataType.String},
            new SelectorXPath {XPath = "body", Name = "body", Type = eDataType.String},
            new SelectorXPath {XPath = "author/id", Name = "author_id", Type = eDataType.Integer},
            new SelectorXPath {XPath = "author/name", Name = "author_name", Type = eDataType.String},
            new SelectorXPath {XPath = "language", Name = "language", Type = eDataType.String},
            new SelectorXPath {XPath = "published_at", Name = "publishedAt", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath
            {
                XPath = "links/permalink",
                Name = "permalink",
                Renderer = LinkColumnRenderer.Global,
                Type = eDataType.String
            }
        };


        // AYLIEN NEWS SERVICE

        internal static List<Selector> NewsTimeSeries = new List<Selector>
        {
            new SelectorXPath {XPath = "published_at", Name = "publishedAt", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath {XPath = "count", Name = "count", Type = eDataType.Integer}
        };



        // AYLIEN NEWS SERVICE

        internal static List<Selector> NewsTrends = new List<Selector>
        {
            new SelectorXPath {XPath = "value", Name = "value", Type = eDataType.String},
            new SelectorXPath {XPath = "count", Name = "count", Type = eDataType.Integer}
        };
    }
}
