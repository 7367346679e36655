/*
 * Holds a fixed list of Google Analytics query templates, each a Feed pairing a query-string
 * fragment with a display name. The list is built once, when the class is first used, and read
 * through Feeds. A Feed's values are set only in its constructor and cannot change afterwards.
 */
using System.Collections.Generic;

namespace GoogleAnalyticsConnector
{
    /// <summary>
    /// The prebuilt queries of the DataFromTemplateQuery table. Url is the query fragment that the
    /// table appends after ids and max-results (dates come from the table's own parameters); Name
    /// is the dropdown label. The queries are those of Google's Core Reporting API v3 "Common
    /// Queries" page (https://developers.google.com/analytics/devguides/reporting/core/v3/common-queries).
    /// </summary>
    public static class GATemplateFeeds
    {
        /// <summary>
        /// An immutable pair of query fragment and label; both properties are get-only, so the
        /// constructor is the one place that sets them.
        /// </summary>
        public class Feed
        {
            /// <summary>
            /// Every entry's Url begins with metrics= and has no leading ? or &amp;, so whatever
            /// joins it to the preceding parameters must add the separator.
            /// </summary>
            public string Url { get; }
            public string Name { get; }

            /// <summary>
            /// Neither argument is checked, so a null url or name is stored as given.
            /// </summary>
            public Feed(string url, string name)
            {
                Url = url;
                Name = name;
            }
        }

        /// <summary>
        /// Fragments are key=value pairs joined by &amp;, e.g.
        /// "metrics=ga:sessions&amp;dimensions=ga:country&amp;sort=-ga:sessions" asks for sessions
        /// per country, and the leading minus on sort makes the order descending. Within filters a
        /// comma means OR, so the Search Engines entry matches any one of its listed mediums.
        /// Values are already percent-encoded where needed, as with the %3E in one segment, so
        /// encoding a fragment again would change it.
        /// </summary>
        public static readonly IList<Feed> Feeds = new List<Feed>
        {
            new Feed("metrics=ga:sessions,ga:pageviews", "Users and Pageviews Over Time"),
            new Feed("metrics=ga:sessions,ga:pageviews,ga:sessionDuration&dimensions=ga:mobileDeviceInfo,ga:source&segment=gaid::-14", "Mobile Traffic"),
            new Feed("metrics=ga:sessions,ga:pageviews,ga:sessionDuration,ga:bounces&dimensions=ga:source,ga:medium&segment=dynamic::ga:transactions%3E1", "Revenue Generating Campaigns"),
            new Feed("metrics=ga:sessions,ga:pageviews,ga:sessionDuration&dimensions=ga:userType", "New vs Returning Sessions"),
            new Feed("metrics=ga:sessions&dimensions=ga:country&sort=-ga:sessions", "Sessions by Country"),
            new Feed("metrics=ga:sessions&dimensions=ga:operatingSystem,ga:operatingSystemVersion,ga:browser,ga:browserVersion", "Browser and Operating System"),
            new Feed("metrics=ga:sessions,ga:sessionDuration", "Time on Site"),
            new Feed("metrics=ga:sessions,ga:pageviews,ga:sessionDuration,ga:exits&dimensions=ga:source,ga:medium&sort=-ga:sessions", "All Traffic Sources - Usage"),
            new Feed("metrics=ga:sessions,ga:goal1Starts,ga:goal1Completions,ga:goal1Value,ga:goalStartsAll,ga:goalCompletionsAll,ga:goalValueAll&dimensions=ga:source,ga:medium&sort=-ga:goalCompletionsAll", "All Traffic Sources - Goals"),
            new Feed("metrics=ga:sessions,ga:transactionRevenue,ga:transactions,ga:uniquePurchases&dimensions=ga:source,ga:medium&sort=-ga:sessions", "All Traffic Sources - E-Commerce"),
            new Feed("metrics=ga:pageviews,ga:sessionDuration,ga:exits&dimensions=ga:source&filters=ga:medium==referral&sort=-ga:pageviews", "Referring Sites"),
            new Feed("metrics=ga:pageviews,ga:sessionDuration,ga:exits&dimensions=ga:source&filters=ga:medium==cpa,ga:medium==cpc,ga:medium==cpm,ga:medium==cpp,ga:medium==cpv,ga:medium==organic,ga:medium==ppc&sort=-ga:pageviews", "Search Engines"),
            new Feed("metrics=ga:pageviews,ga:sessionDuration,ga:exits&dimensions=ga:source&filters=ga:medium==organic&sort=-ga:pageviews", "Search Engines - Organic Search"),
            new Feed("metrics=ga:pageviews,ga:sessionDuration,ga:exits&dimensions=ga:source&filters=ga:medium==cpa,ga:medium==cpc,ga:medium==cpm,ga:medium==cpp,ga:medium==cpv,ga:medium==ppc&sort=-ga:pageviews", "Search Engines - Paid Search"),
            new Feed("metrics=ga:sessions&dimensions=ga:keyword&sort=-ga:sessions", "Keywords"),
            new Feed("metrics=ga:pageviews,ga:uniquePageviews,ga:timeOnPage,ga:bounces,ga:entrances,ga:exits&dimensions=ga:pagePath&sort=-ga:pageviews", "Top Content"),
            new Feed("metrics=ga:entrances,ga:bounces&dimensions=ga:landingPagePath&sort=-ga:entrances", "Top Landing Pages"),
            new Feed("metrics=ga:exits,ga:pageviews&dimensions=ga:exitPagePath&sort=-ga:exits", "Top Exit Pages"),
            new Feed("metrics=ga:searchUniques&dimensions=ga:searchKeyword&sort=-ga:searchUniques", "Site Search - Search Terms"),
        };
    }
}
