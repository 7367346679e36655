/*
 * Builds the Twitter connector's user-lookup, tweet-search and rate-limit tables by calling v1.1
 * REST endpoints, converting each JSON response to XML and projecting the nodes into DataTables
 * through static selector lists. The static constructor creates every selector list before running
 * the init methods that fill them, so the write methods find SELS_UserLookup and both search lists
 * populated. User lookup serves users from the cache when allowed, requests the rest in blocks and
 * can record under a stamp whether a rate limit cut it short. Search pages forward using the
 * next_results query string of each page and drops tweets already seen by id.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Tables_and_Data = APIConnectorInterfaces.Tables_and_Data;

namespace TwitterConnector
{
    public partial class TwitterConnector : APIConnectorBase
    {
        /// <summary>
        /// Paths are relative to each returned user node: the user's own fields, then its embedded
        /// status, then the retweet inside that status.
        /// </summary>
        static void initUserLookup()
        {
            SELS_UserLookup.AddRange(getUserSelectors(""));
            SELS_UserLookup.AddRange(getTweetObjectSelectors("status"));
            SELS_UserLookup.AddRange(getPlaceSelectors("status"));
            SELS_UserLookup.AddRange(getGeoSelectorsSelectors("status"));
            SELS_UserLookup.AddRange(getCoordSelectorsSelectors("status"));

            SELS_UserLookup.AddRange(getTweetObjectSelectors("status/retweeted_status"));
            SELS_UserLookup.AddRange(getPlaceSelectors("status/retweeted_status"));
            SELS_UserLookup.AddRange(getGeoSelectorsSelectors("status/retweeted_status"));
            SELS_UserLookup.AddRange(getCoordSelectorsSelectors("status/retweeted_status"));
        }

        /// <summary>
        /// userNamesOrIds is a comma-separated list; usersAreIds picks both the request parameter
        /// (user_id or screen_name) and the response element that cache keys are built from.
        /// </summary>
        void writeUserLookupTable(RequestPackage r, Inputs i, string userNamesOrIds, bool usersAreIds)
        {
            var idsToGet = new List<string>();
            var statuses = new List<string>();

            RateLimitError rateLimitException = null;

            // Entries are trimmed but empty ones are kept, so "a,,b" yields three entries, the
            // middle one empty.
            List<string> users = userNamesOrIds.Split(char.Parse(",")).Select(a => a.Trim()).ToList();

            string requestParameter = usersAreIds ? "user_id" : "screen_name";
            string xmlNameWhereID = usersAreIds ? "id" : "screen_name";
            // Cache keys look like "UserInfo_" + "_user_id_" + "123", giving
            // "UserInfo__user_id_123"; screen-name lookups use "_screen_name_" instead, so the two
            // modes never share entries.
            string cacheNamePart = "_" + requestParameter + "_";

            // maxCacheAgeInHours of 0 bypasses the cache for both reads and writes; -1 reads
            // entries of any age; any other value first deletes entries older than that many
            // hours.
            if (i.maxCacheAgeInHours != 0)
            {
                // For example 24 gives a 24-hour TimeSpan; with -1 the value is built but never
                // used.
                var maxAge = new TimeSpan(i.maxCacheAgeInHours, 0, 0);
                foreach (var user in users)
                {
                    string fn = "UserInfo_" + cacheNamePart + user;
                    if (i.maxCacheAgeInHours != -1)
                    {
                        Cache.DeleteCacheItemIfOlderThan(fn, maxAge);
                    }
                    string fromCache = Cache.GetFromCache(fn);
                    if (!string.IsNullOrEmpty(fromCache))
                    {
                        // Cache hits hold the stored user XML and are not requested again.
                        statuses.Add(fromCache);
                    }
                    else
                    {
                        idsToGet.Add(user);
                    }
                }
            }
            else
            {
                foreach (var user in users)
                {
                    idsToGet.Add(user.Trim());
                }
            }

            // Only cache misses are requested; the sublists from Util.GetSubLists (size 100) each
            // become one comma-joined request parameter.
            List<List<string>> subLists = Util.GetSubLists(idsToGet, 100);

            int i2 = 0;
            foreach (var sublist in subLists)
            {
                i2++;
                // Cancellation is checked before each block's request, and breaking out still
                // writes whatever was gathered so far.
                r.Progress.Set(0, subLists.Count, "Getting data for block " + i2 + " of " + subLists.Count);
                if (r.Progress.Cancelled)
                {
                    break;
                }
                string userParameterValues = string.Join(",", sublist);
                var queryStrings = new Dictionary<string, string>()
                { 
                    {requestParameter,  userParameterValues }
                };

                try
                {
                    string result = _httpAPI.EXT_GET(
                        url: "https://api.twitter.com/1.1/users/lookup.json",
                        params_: queryStrings,
                        inputs: i,
                        tracking: TrackingInfo.Table(r.TableName));

                    // Wrapping the JSON array in an object named DATA makes each array element a
                    // DATA/DATA node, which the loop below selects.
                    var doc = DataHelper.ConvertJsonToXml("{DATA:" + result + "}");

                    foreach (var user in doc.SafeSelectNodes("DATA/DATA"))
                    {
                        if (i.maxCacheAgeInHours != 0)
                        {
                            // The key uses the id or screen_name as it appears in the response,
                            // not the string the caller passed in.
                            string exactXmlNameWhereId = user[xmlNameWhereID].InnerText;
                            string cn = "UserInfo_" + cacheNamePart + exactXmlNameWhereId;
                            Cache.SaveToCache(cn, user.OuterXml);
                        }
                        statuses.Add(user.OuterXml);
                    }
                }
                catch (Exception e)
                {
                    // A rate limit either rethrows or, when ignoreRateLimitErrors is set, is
                    // remembered for the stamp table and stops further blocks while keeping users
                    // already collected.
                    var rle = RateLimitError.FromException(e);
                    if (rle != null)
                    {
                        if (!i.ignoreRateLimitErrors)
                        {
                            throw;
                        }
                        rateLimitException = rle;
                        Logger.Warn(this, "Rate limit exceeded when looking up users. Users found so far will be returned.");
                        break;
                    }
                    // Any other exception whose text contains 404 is logged and its whole block is
                    // skipped; every other error propagates.
                    if (e.ToString().Contains("404"))
                    {
                        Logger.Error(this, e, "UserLookup failed for one of these users - please ensure they are a valid Twitter user " + userParameterValues);
                        continue;
                    }
                    throw;
                }
            }

            // The post-response table is written only when a stamp is supplied, and it always has
            // exactly one row.
            if (!string.IsNullOrEmpty(i.stamp))
            {

                var dtPostInfo = new DataTable();
                dtPostInfo.Columns.Add("was_rate_limited");
                dtPostInfo.Columns.Add("utc_reset");
                dtPostInfo.Columns.Add("seconds_to_reset");

                if (rateLimitException == null)
                {
                    // Without a rate limit only the first column is filled, leaving utc_reset and
                    // seconds_to_reset empty.
                    dtPostInfo.Rows.Add(new object[]
                    {
                        "false"
                    });
                }
                else
                {
                    dtPostInfo.Rows.Add(new object[]
                    {
                        "true",
                        rateLimitException.UTCReset.EXT_ToStringInvariant( CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING),
                        rateLimitException.ResetInSeconds
                    });
                }

                string tableToUse = usersAreIds ? TABLE_Post_UserLookupById_Info : TABLE_Post_UserLookup_Info;
                // When invoked, the callback refreshes seconds_to_reset from the remembered
                // rate-limit error; it does nothing if no limit was hit.
                _postResponseTables.Set(tableToUse, i.stamp, dtPostInfo, () =>
                {
                    if (rateLimitException != null)
                    {
                        dtPostInfo.Rows[0]["seconds_to_reset"] = rateLimitException.ResetInSeconds;
                    }
                });
            }

            // Each collected user XML string is loaded into the same document in turn, replacing
            // the previous one, and is written as its own DataTable.
            var docTmp = Xml.CreateSafeXmlDocument();
            if (statuses.Any())
            {
                statuses.ForEach(xml => {
                    docTmp.LoadXml(xml);
                    using (var dt = DataHelper.ConvertToDataTable(docTmp.ChildNodes.Cast<XmlNode>(), SELS_UserLookup))
                    {
                        r.Write(dt);
                    }
                });
            }
            else
            {
                // With no users at all, the empty document is still converted with the selector
                // list and sent through WriteSingle instead of Write.
                using (var dt = DataHelper.ConvertToDataTable(docTmp.ChildNodes.Cast<XmlNode>(), SELS_UserLookup))
                {
                    r.WriteSingle(dt);
                }
            }
        }

        /// <summary>
        /// Fills two lists: the advanced one adds user, place, geo and coordinate fields for both
        /// the tweet and its retweeted_status, while the simple one has only the tweet, its
        /// metadata and its user.
        /// </summary>
        static void initTwitterSearch()
        {
            {
                SELS_Search_Advanced.AddRange(getTweetObjectSelectors(""));
                SELS_Search_Advanced.AddRange(new Tables_and_Data.Sels.Selector[]
                {
                    new Tables_and_Data.Sels.SelectorXPath()
                    {
                        XPath = "metadata/result_type",
                        Name = "metadata_result_type",
                        Tag = "Advanced"
                    },
                    new Tables_and_Data.Sels.SelectorXPath()
                    {
                        XPath = "metadata/iso_language_code",
                        Name = "metadata_iso_language_code"
                    }
                } );
                SELS_Search_Advanced.AddRange(getUserSelectors("user"));
                SELS_Search_Advanced.AddRange(getPlaceSelectors(""));
                SELS_Search_Advanced.AddRange(getGeoSelectorsSelectors(""));
                SELS_Search_Advanced.AddRange(getCoordSelectorsSelectors(""));

                SELS_Search_Advanced.AddRange(getTweetObjectSelectors("retweeted_status"));
                SELS_Search_Advanced.AddRange(new Tables_and_Data.Sels.Selector[]
                {
                    new Tables_and_Data.Sels.SelectorXPath()
                    {
                        XPath = "retweeted_status/metadata/result_type",
                        Name = "retweeted_status_metadata_result_type",
                        Tag = "Advanced"
                    },
                    new Tables_and_Data.Sels.SelectorXPath()
                    {
                        XPath = "retweeted_status/metadata/iso_language_code",
                        Name = "retweeted_status_metadata_iso_language_code",
                        Tag = "Advanced"
                    }
                });
                SELS_Search_Advanced.AddRange(getUserSelectors("retweeted_status/user"));
                SELS_Search_Advanced.AddRange(getPlaceSelectors("retweeted_status"));
                SELS_Search_Advanced.AddRange(getGeoSelectorsSelectors("retweeted_status"));
                SELS_Search_Advanced.AddRange(getCoordSelectorsSelectors("retweeted_status"));
            }

            {
                SELS_Search_Simple.AddRange(getTweetObjectSelectors(""));
                SELS_Search_Simple.AddRange(new Tables_and_Data.Sels.Selector[]
                {
                    new Tables_and_Data.Sels.SelectorXPath()
                    {
                        XPath = "metadata/result_type",
                        Name = "metadata_result_type",
                        Tag = "Advanced"
                    },
                    new Tables_and_Data.Sels.SelectorXPath()
                    {
                        XPath = "metadata/iso_language_code",
                        Name = "metadata_iso_language_code"
                    }
                } );
                SELS_Search_Simple.AddRange(getUserSelectors("user"));
            }
        }

        /// <summary>
        /// pageSize is sent as count on the first request; later pages take their parameters from
        /// the previous page's next_results string.
        /// </summary>
        void writeSearchTable(RequestPackage r, Inputs i, List<Tables_and_Data.Sels.Selector> sels, int pageSize)
        { 
            var queryStrings = new Dictionary<string, string>();
            queryStrings.Add("q", i.searchTerm);
            queryStrings.Add("count", pageSize.ToString());
            queryStrings.Add("include_entities", "true");
            queryStrings.Add("tweet_mode", "extended");
            // since_id is skipped when blank, while lang and geocode are skipped only when null or
            // empty.
            if (!string.IsNullOrWhiteSpace( i.since_id))
            {
                queryStrings.Add("since_id", i.since_id);
            }
            if (!string.IsNullOrEmpty(i.lang))
            {
                queryStrings.Add("lang", i.lang);
            }
            if (!string.IsNullOrEmpty(i.geocode))
            {
                queryStrings.Add("geocode", i.geocode);
            }
            queryStrings.Add("result_type", "mixed");
            
            string queryStringForNextPage = null;
            bool firstPageSuccessful = false;
            int maxPages = i.maxNumSearchPages;
            // The tracker lives across all pages, so a tweet id returned on two pages is written
            // only once.
            var duplicateTracker = new DuplicateXmlNodeTracker("id");
            int totalRowCount = 0;
            // A maxNumSearchPages of zero or less skips the loop, so no request is made and
            // nothing is written.
            for (int page = 1; page <= maxPages; page++)
            {
                r.Progress.Set(maxPages, page, "Requesting page " + page + " of " + maxPages);

                Logger.Trace(this, "Requesting page " + page + " of " + maxPages);
                // Cancellation is checked after updating progress and before each request, so rows
                // from earlier pages are kept.
                if (r.Progress.Cancelled)
                {
                    Logger.Trace(this, "Cancellation requested, exiting loop.");
                    break;
                }

                string result = null;
                try
                {
                    if (page == 1)
                    {
                        result = _httpAPI.EXT_GET(
                            tracking: TrackingInfo.TableAndPage(r.TableName, page),
                            url: "https://api.twitter.com/1.1/search/tweets.json",
                            params_: queryStrings,
                            inputs: i
                        );
                    }
                    else
                    {
                        // next_results is a query string; it is parsed into a dictionary, and
                        // since_id and tweet_mode are set again so later pages keep the same
                        // filter and extended text.
                        var paramsForNextPage = queryStringForNextPage.ParseQueryString().EXT_ToDictionary();
                        if( !string.IsNullOrWhiteSpace(i.since_id))
                        {
                            paramsForNextPage.Add("since_id", i.since_id);
                        }
                        paramsForNextPage["tweet_mode"] = "extended";
                        result = _httpAPI.EXT_GET(
                            tracking: TrackingInfo.TableAndPage(r.TableName, page),
                            url: "https://api.twitter.com/1.1/search/tweets.json",
                            params_: paramsForNextPage,
                            inputs: i
                        );
                    }
                } 
                catch(Exception ex)
                {
                    // An ignored rate limit stops paging; if no page has been written yet,
                    // WriteZeroRows is called first so the table is still output.
                    bool isRle = RateLimitError.IsRateLimitEx(ex);
                    if (isRle && i.ignoreRateLimitErrors)
                    {
                        Logger.Warn(this, ex, r.TableName + " rate limited but " + pIgnoreRateLimitErrors.Key + " set to true so this will be silently ignored.");

                        if (!firstPageSuccessful)
                        {
                            WriteZeroRows(r, sels);
                        }
                        break;
                    }
                    // An unignored rate limit is logged with its page number and then rethrown,
                    // like any other error.
                    if (isRle)
                    {
                        Logger.Error(this, ex, String.Format("{0} rate limited on page {1}.", r.TableName, page));
                    }
                    throw;
                }

                var doc = DataHelper.ConvertJsonToXml(result);

                if (doc == null)
                {
                    // The logged JSON is capped at 300 characters before the exception stops the
                    // whole table.
                    Logger.Error(this, null, string.Format("null XmlDocument found processing {0} of {1} - JSON was {2} (capped at 300 characters).", page, maxPages, result.EXT_CapLength(300)));
                    throw new APIConnectorInterfaces.Exceptions.APIConnectorException(string.Format("null XmlDocument found processing {0} of {1}", page, maxPages), this);
                }

                // "//statuses" selects statuses elements anywhere in the document, which here are
                // the tweets of this page.
                var nodes = doc.SafeSelectNodes("//statuses");
                var uniques = duplicateTracker.GetUniques(nodes);


                using (var dt = DataHelper.ConvertToDataTable(uniques, sels))
                {
                    r.Write(dt);
                    // Set only after a successful write, so a later ignored rate limit does not
                    // add an empty table.
                    firstPageSuccessful = true;
                    Logger.Trace(this, String.Format("Written {0} rows for page {1} of {2}. DuplicateCount={3}", dt.Rows.Count, page, maxPages, duplicateTracker.DuplicateCount));
                }

                // The running total counts unique rows only, and is what the preview limit below
                // is compared against.
                totalRowCount += uniques.Count;

                // In the host's scripting preview, paging stops once the total reaches the preview
                // limit, which can overshoot it by up to one page.
                if( HostServices.Environment.IsRunningIntegratedInSense && 
                    r.Environment == Tables_and_Data.eEnvironment.SCRIPTING && 
                    totalRowCount >= CONSTS.SENSE_PREVIEW_ROW_LIMIT)
                {
                    Logger.Trace(this, "Reached preview limit, exiting loop.");
                    break;
                }

                var nextResultsNode = doc.SelectSingleNode("DATA/search_metadata/next_results");
                // Paging continues only if next_results exists and this page gave at least 90
                // unique tweets; a page of 85 unique tweets ends the loop even with a next link.
                if (nextResultsNode == null || uniques.Count < 90)
                {
                    // not enough results for this to be worth trying for next page?
                    queryStringForNextPage = null;
                }
                else
                {
                    queryStringForNextPage = nextResultsNode.InnerText;
                }


                if (string.IsNullOrEmpty(queryStringForNextPage))
                {
                    Logger.Trace(this, "No next page, exiting loop.");
                    break;
                }
            }
            Logger.Trace(this, "Finished paging.");
        }

        /// <summary>
        /// Every list must exist before the init methods run, because they only AddRange into them.
        /// </summary>
        static TwitterConnector()
        {
            SELS_Favs = new List<Tables_and_Data.Sels.Selector>();
            SELS_FollowersFollowingIds = new List<Tables_and_Data.Sels.Selector>();
            SELS_TweetLookup = new List<Tables_and_Data.Sels.Selector>();
            SELS_FollowersFollowing = new List<Tables_and_Data.Sels.Selector>();
            SELS_UserSearch = new List<Tables_and_Data.Sels.Selector>();
            SELS_DMs = new List<Tables_and_Data.Sels.Selector>();
            SELS_HomeTimeline = new List<Tables_and_Data.Sels.Selector>();
            SELS_RetweetsOfMe = new List<Tables_and_Data.Sels.Selector>();
            SELS_UserTimeline = new List<Tables_and_Data.Sels.Selector>();
            SELS_Mentions = new List<Tables_and_Data.Sels.Selector>();
            SELS_UserLookup = new List<Tables_and_Data.Sels.Selector>();
            SELS_Search_Advanced = new List<Tables_and_Data.Sels.Selector>();
            SELS_Search_Simple = new List<Tables_and_Data.Sels.Selector>();
            ROOT_URL = "https://api.twitter.com/1.1";
            initTwitterSearch();
            initTweetLookup();
            initUserLookup();
            initHomeTimelineLookup();
            initFavsTimelineLookup();
            initDMs();
            initMentionsLookup();
            initUserSearch();
            initUserTimelineLookup();
            initFollowers();
            initFollowersIds();
            initRetweetsOfMeLookup();
        }

        public override string Name
        {
            get { return "Garvovex Twitter Connector"; }
        }

        public override string HelpUrl
        {
            // The help id is turned into a URL by the base class's ConvertHelpIdToURL.
            get { return ConvertHelpIdToURL("helpid:Twitter_connector"); }
        }

        public override string APIVersion
        {
            get { return "v1.1"; }
        }

        /// <summary>
        /// writeUserLookupTable reads from and writes to Cache.
        /// </summary>
        public override bool NeedCache { get { return true; } }

        /// <summary>
        /// For the listed tables, a non-empty userName wins and userId is removed, so only one
        /// identifier reaches the request; table names are compared in lower case.
        /// </summary>
        protected override void TweakQueryStringParameters(string tableName, NameValueCollection queryParams)
        {
            var lcTableName = tableName.ToLower();
            if (tablesWhichRemoveUserIdIfUserNameSpecified.Select(a => a.ToLower()).Contains(lcTableName.ToLower()))
            {
                // Don't let them supply the user id if they've supplied the user name.
                if( !string.IsNullOrEmpty(queryParams["userName"] ))
                {
                    queryParams.Remove("userId");
                }
            }
        }

        /// <summary>
        /// Adds the seconds to the Unix epoch in UTC and converts to the machine's local zone; for
        /// example 86400 gives one day after the epoch, shifted by the local offset.
        /// </summary>
        internal static DateTime fromUnixTimeToLocal(long unixTimeInSeconds)
        {
            var dateTimeVal = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return dateTimeVal.AddSeconds(unixTimeInSeconds).ToLocalTime();
        }

        void writeRateLimit(RequestPackage r, Inputs i)
        {
            var queryStrings = new Dictionary<string, string>();
            // The request carries no parameters and reports the current limits for every resource
            // group.
            var result = _httpAPI.EXT_GET(
                url: "https://api.twitter.com/1.1/application/rate_limit_status.json",
                params_: queryStrings,
                inputs: i,
                tracking: TrackingInfo.Table(r.TableName)
            );

            var doc = DataHelper.ConvertJsonToXmlV2(result);
            using (
                var dt = DataHelper.CreateEmptyDataTable(new string[] { "resource", "limit", "remaining", "reset", "expires" })
            )
            {
                // Only the first resources element is used: its children are groups, and each
                // group's children are endpoint nodes that become one row each.
                foreach (var resource in doc.SelectSingleNode("//resources").ChildNodes)
                {
                    foreach (XmlNode child in ((XmlNode)resource).ChildNodes)
                    {
                        // Endpoint names are restored from their XML-safe form and lose their
                        // leading slash, so an endpoint path like /search/tweets is written as
                        // search/tweets.
                        string theresource = Json.RemoveAnyXmlSpecificNamingV2(child.Name);
                        theresource = theresource.TrimStart(char.Parse("/"));
                        // int.Parse throws if an endpoint has no reset value or it is not an
                        // integer; reset is written raw, and expires holds the same moment as
                        // formatted local time.
                        var resetUnixTime = int.Parse(child["reset"].InnerText);
                        dt.Rows.Add(theresource, child["limit"].InnerText, child["remaining"].InnerText, resetUnixTime, fromUnixTimeToLocal(resetUnixTime).EXT_ToStringInvariant( CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING));
                    }
                }

                r.WriteSingle(dt);
            }
        }


        /// <summary>
        /// Returns script expressions deriving timestamp, date and time fields from a text date
        /// column, or null for columns without created_at.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            // DirectMessages created_at is read by position: day in characters 1-2, month in 4-5,
            // year in 7-10 and time in the last 8 characters.
            if (tableName == "DirectMessages" && columnName == "created_at")
            {
                return new string[] {
                    GetAdditionalFieldsHelper.Timestamp(
                      "left(" + columnName + ", 2) & '-' & mid(" + columnName + ", 4, 2) & '-' & mid(" + columnName + ", 7, 4) & ' ' & right(" + columnName + ", 8)"
                    , "DD-MM-YYYY hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date(
                      "left(" + columnName + ", 2) & '-' & mid(" + columnName + ", 4, 2) & '-' & mid(" + columnName + ", 7, 4)"
                    , "DD-MM-YYYY", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time(
                      "right(" + columnName + ", 8)"
                    , "hh:mm:ss", qualifier, columnName)
                };
            }
            else if (columnName.Contains("created_at"))
            {
                /*
                 * Tue Nov 19 11:04:00 +0000 2013
                 */
                return new string[] {
                    GetAdditionalFieldsHelper.Timestamp(
                      "mid(" + columnName + ", 9, 2) & '-' & mid(" + columnName + ", 5, 3) & '-' & mid(" + columnName + ", 27, 4) & ' ' & mid(" + columnName + ", 12, 8)"
                    , "DD-MMM-YYYY hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date(
                      "mid(" + columnName + ", 9, 2) & '-' & mid(" + columnName + ", 5, 3) & '-' & mid(" + columnName + ", 27, 4)"
                    , "DD-MMM-YYYY", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time(
                      "mid(" + columnName + ", 12, 8)"
                    , "hh:mm:ss", qualifier, columnName)
                };
            }
            // Other columns get no additional fields.
            return null;
        }
    }
}
