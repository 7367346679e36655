/*
 * Registers every table and input parameter this connector offers with the supplied table set. The
 * method first gets the in-memory post-response store and reads the consumer key and secret,
 * throwing before any table exists if either is missing. It then builds one OAuth1 implementation,
 * which the HTTP helper and the token parameter share. Next it creates the parameter fields, which
 * other members of this partial class read, and attaches their validation rules. Last, it declares
 * each table with required, optional and exactly-one-of parameters, notes, tags and schemas, pairs
 * several tables with Post_*_Info tables keyed by a request stamp, and records four table names in
 * tablesWhichRemoveUserIdIfUserNameSpecified.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace TwitterConnector
{
    /// <summary>
    /// Connector which allows users to query the Twitter API
    /// </summary>
    public partial class TwitterConnector : APIConnectorBase
    {
        /// <summary>
        /// Adds all parameters and tables to the supplied TableSet
        /// </summary>
        protected override void PopulateTableSet(TableSet tables)
        {
            // The store is asked for the PostReponseTables instance under a fixed key, and the
            // lambda supplies a new one built with the connector's name when the store needs it.
            // The result is kept in a field rather than a local, so it stays available to the rest
            // of the class after this method returns.
            _postResponseTables = ConnectorAndUserScopedInMemoryStore.Get<PostReponseTables>("PostReponseTable_TwitterConnector", () => new PostReponseTables(nameof(TwitterConnector)));

            // Both credentials are read per connector id from the host's connector settings. They
            // are needed before any table can be defined, because the OAuth token parameter that
            // almost every table requires is built from them.
            string key = HostServices.Environment.ConnectorSettings.Get(this.ConnectorId, "ConsumerKey");
            string secret = HostServices.Environment.ConnectorSettings.Get(this.ConnectorId, "ConsumerSecret");

            // A null value and an empty string are treated the same. Either missing value aborts
            // PopulateTableSet with an APIConnectorException, so no table at all is registered
            // rather than a partial set.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(secret))
            {
                throw new APIConnectorException($"ConsumerKey and/or ConsumerSecret are empty for {this.GetType()}", this, null);
            }

            // Order matters here: the OAuth1 implementation must exist first, because the next two
            // lines hand that same instance to the HTTP helper and to the token parameter. Signing
            // and token handling therefore share one key/secret pair and one API call tracker.
            this._oauth1Implementation = new TwitterOAuth1Implementation(key, secret, HostServices.APICallTracker);
            _httpAPI = HostServices.GetOAuth1APIHelper(this._oauth1Implementation);
            this.pOauthToken = new ParameterOAuth1Token(this._oauth1Implementation);

            // The request stamp ties a parent table call to its Post_*_Info table. It is hidden
            // from users when the host reports integrated running, as is the cache-age parameter
            // on the next line.
            this.pRequestStamp = new ParameterSimple(CONSTS.ReservedParameterNames.requestStamp) { Label = "Request Stamp", Notes = "Use in conjunction with the parent table.", Hidden = HostServices.Environment.IsRunningIntegratedInSense };
            // Integer-typed with a default of "1". It is offered only on the TweetLookup,
            // UserLookup and UserLookupById tables below.
            this.pMaxCacheAgeInHours = new ParameterSimple("maxCacheAgeInHours") { Type = APIConnectorInterfaces.Tables_and_Data.Parameters.eInputParameterType.Integer, Label = "Maximum Cache Age (Hours)", Notes = "If a cached value is found it will within this time period it will be used instead of re-requesting from the Twitter API. Set to -1 to cache indefinitely or 0 to ignore the cache.", DefaultValue = "1", Hidden = HostServices.Environment.IsRunningIntegratedInSense };
            this.pLang = new ParameterSimple("lang") { Label = "Language (ISO 639-1 code - e.g. en)", Notes = "Restricts tweets to the given language, given by an ISO 639-1 code. Language detection is best-effort." };
            // The IsoValidationRule is constructed with the "ISO 639-1" standard name, matching
            // the two-letter language code the label asks for.
            this.pLang.AddValidationRule(new IsoValidationRule("ISO 639-1"));

            // The type is left as None, so the value is kept as text. The two rules that follow
            // restrict it to at most 50 characters and to numeric content. The same pattern is
            // used for pUserId, pSinceId and pMaxId.
            this.pCursor = new ParameterSimple("cursor") { Type = eInputParameterType.None, Label = "Cursor", Notes = "Causes the list of connections to be broken into pages of no more than 5000 IDs at a time. The number of IDs returned is not guaranteed to be 5000 as suspended users are filtered out after connections are queried." };
            this.pCursor.AddValidationRule(new LengthValidationRule(50));
            this.pCursor.AddValidationRule(new NumericValidationRule());

            this.pGeoCode = new ParameterSimple("geocode") { Label = "Geocode (e.g. 37.781157,-122.398720,1mi)", Notes = "Returns tweets by users located within a given radius of the given latitude/longitude. The location is preferentially taking from the Geotagging API, but will fall back to their Twitter profile. The parameter value is specified by \"latitude,longitude,radius\", where radius units must be specified as either \"mi\" (miles) or \"km\" (kilometers)." };
            // Float bounds of -90 to 90 for latitude and -180 to 180 for longitude on the next
            // line are the full geographic ranges. These two parameters are only used, both
            // required, by TrendsNearLocation.
            this.pLat = new ParameterSimple("lat") { Label = "Latitude (e.g. 37.781157)", Notes = $"The latitude to search around.", Type = eInputParameterType.Float, Minimum = -90, Maximum = 90 };
            this.pLong = new ParameterSimple("long") { Label = "Longitude (e.g. -122.398720)", Notes = $"The longitude to search around.", Type = eInputParameterType.Float, Minimum = -180, Maximum = 180 };
            this.pWOEID = new ParameterSimple("WOEID") { Label = "WOEID", Notes = $"The Yahoo! Where On Earth ID of the location to return trending information for.", Type = eInputParameterType.None };
            // The ROOT_URL constant is interpolated into the notes so the user sees which prefix
            // not to type. This parameter is only used by the raw CustomRequest table.
            this.pCustomRequest = new ParameterSimple("customRequest") { Label = "Custom REST Request", Notes = $"This will make a HTTP GET request - you should only enter the part after {ROOT_URL}" };

            this.pSearchTerm = new ParameterSimple("searchTerm") { Label = "Search Query", Notes = $"Queries may additionally be limited by complexity." };
            // Search terms are capped at 500 characters by the length rule. No other rule is
            // applied to this parameter.
            this.pSearchTerm.AddValidationRule(new LengthValidationRule(500));
            // Boolean with both default and initial UI value set from true.ToString(), so the
            // value starts as "True" and tables that accept it start out tolerating rate limits.
            this.pIgnoreRateLimitErrors = new ParameterSimple("ignoreRateLimitErrors") { Label = "Ignore Rate Limit Errors", Notes = $"If while processing this table an API rate limit error is received, if this is true the table will not error but rather return the data it has so far gathered.", DefaultValue = true.ToString(), InitialUIValue = true.ToString(), Type = eInputParameterType.Boolean };
            // This parameter and the next share the key "maxNoPages" but have different defaults
            // and labels. No table below takes both: this one goes to the two Search tables and
            // the next one only to UserTimeline. With the default of 15 pages at up to 100 results
            // each, a search can return up to 1500 tweets for 15 of the 180 calls per window.
            this.pMaxNumberOfSearchPages = new ParameterSimple("maxNoPages") { Label = "Max Number of Search Pages", DefaultValue = "15", Type = eInputParameterType.Integer, Notes = "Each search page will return up to 100 results and use up one of the 180 API calls allowed per 15 minute window.", Minimum = 1, Maximum = 1000000 };
            // The second constructor argument gives this instance a distinct name alongside the
            // shared "maxNoPages" key. Its default of 16 pages at up to 200 results each gives 16
            // × 200 = 3200, which matches the UserTimeline limit stated in that table's notes.
            this.pMaxNumUserTimelinePages = new ParameterSimple("maxNoPages", "maxNumUserTimelinePages") { Label = "Max Number of User Timeline Pages", DefaultValue = "16", Type = eInputParameterType.Integer, Notes = "Each page of results will contain up to 200 results and use up one of the 180 API calls allowed per 15 minute window.", Minimum = 1, Maximum = 1000000 };
            this.pUserScreenName = new ParameterSimple("userName") { Label = "User Screen Name", Notes = "The screen name of the user for whom to return results for. " };
            this.pUserId = new ParameterSimple("userId") { Type = eInputParameterType.None, Label = "User Id", Notes = "The ID of the user for whom to return results for." };
            this.pUserId.AddValidationRule(new LengthValidationRule(50));
            this.pUserId.AddValidationRule(new NumericValidationRule());
            // Tweet IDs are accepted as a comma-separated string of up to 10000 characters.
            // Content is checked by the custom rule below rather than by an integer type, since
            // the value is a list rather than one number.
            this.pTweetIds = new ParameterSimple("tweetId") { Type = eInputParameterType.None, Label = "Tweet Id(s)", Notes = "You can enter a comma separated list of up to 100 Tweet IDs." };
            this.pTweetIds.AddValidationRule(new LengthValidationRule(10000));
            this.pTweetIds.AddValidationRule(new CustomValidationRule(str =>
            {
                // GetNonIntegerValues splits out the entries that are not integers. If it reports
                // any, they are joined with commas into the exception message, so the user sees
                // every bad entry at once rather than only the first. The lambda reads
                // this.pTweetIds when the rule runs, which is after the field has been assigned.
                var errors = GetNonIntegerValues(str);
                if (errors.Any())
                {
                    throw new APIConnectorInvalidParameterException($"The following IDs are not valid: {string.Join(",", errors)}", this.pTweetIds.Key, this);
                }
            }, $"Contains only integer values in CSV."));
            // Screen names are a free comma-separated list with no validation rule, unlike the
            // numeric ID lists on either side.
            this.pUserScreenNames = new ParameterSimple("userNames") { Label = "Twitter User Screen Name(s)", Notes = "You can enter a comma separated list." };
            this.pUserIds = new ParameterSimple("userIds") { Type = eInputParameterType.None, Label = "User Id(s)", Notes = "You can enter a comma separated list." };
            this.pUserIds.AddValidationRule(new LengthValidationRule(10000));
            // Same integer check as for pTweetIds, but the exception is raised against the
            // pUserIds key, so the error is reported on the right parameter.
            this.pUserIds.AddValidationRule(new CustomValidationRule(str =>
            {
                var errors = GetNonIntegerValues(str);
                if (errors.Any())
                {
                    throw new APIConnectorInvalidParameterException($"The following IDs are not valid: {string.Join(",", errors)}", this.pUserIds.Key, this);
                }
            }, $"Contains only integer values in CSV."));

            // Numeric text of at most 50 characters, like the cursor. It is offered on Search,
            // SearchAdvanced, Mentions, RetweetsOfMe, UserTimeline, HomeTimeline and Favorites.
            this.pSinceId = new ParameterSimple("since_id") { Type = eInputParameterType.None, Label = "Since ID", Notes = $"It is recommended that you use this whenever possible to minimise calls to the Twitter API. Returns results with an ID greater than (that is, more recent than) the specified ID. There are limits to the number of Tweets which can be accessed through the API. If the limit of Tweets has occured since the since_id, the since_id will be forced to the oldest ID available." };
            this.pSinceId.AddValidationRule(new LengthValidationRule(50));
            this.pSinceId.AddValidationRule(new NumericValidationRule());
            this.pMaxId = new ParameterSimple("max_id") { Type = eInputParameterType.None, Label = "Max ID", Notes = "Returns results with an ID less than (that is, older than) or equal to the specified ID." };
            this.pMaxId.AddValidationRule(new LengthValidationRule(50));
            this.pMaxId.AddValidationRule(new NumericValidationRule());
            // The 1 to 750 bound is enforced at input time. Only DirectMessages uses this
            // parameter, and at 50 results per call the maximum of 750 works out to 750 / 50 = 15
            // calls, the whole per-window allowance quoted in that table's notes.
            this.pMaxResults = new ParameterSimple("maxResults") { Type = eInputParameterType.Integer, Label = "Max Results", Minimum = 1, Maximum = 750 };

            // These link strings are built once and reused across several table notes. The
            // search-documentation and operator links fall back to an empty string when buildLink
            // returns null.
            string getStatusesString = $"Uses {buildLink(rootDocLink + "/tweets/post-and-engage/api-reference/get-statuses-lookup", "this")}";
            string searchString = $"Uses {buildLink(rootDocLink + "/tweets/search/api-reference/get-search-tweets", "this")}";
            var searchDocs = buildLink(rootDocLink + "/tweets/search/overview/standard", "docs") ?? "";
            var searchOperators = buildLink(rootDocLink + "/tweets/rules-and-filtering/overview/standard-operators", "standard search operators") ?? "";
            // Marked as the connection-check table, with the "authenticated" column, the expected
            // value true and the "error_message" column passed in. Its schema comes from
            // schemaCanAuthenticate rather than a fixed column list.
            tables.AddTableDefinition("CanAuthenticate").
                SetIsConnectionCheckTable("authenticated", true, "error_message").
                AsRequired(pOauthToken).
                SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList())).
                SetTags("Common Tables").
                SetSchema(schemaCanAuthenticate);

            // The simple and advanced search tables take identical parameter sets. They differ
            // only in display name, notes, tag and the fixed column list, SELS_Search_Simple
            // versus SELS_Search_Advanced. With eSchemaErrorMode.Error on the fixed columns, a
            // schema mismatch is treated as an error rather than ignored.
            tables.AddTableDefinition("Search", "Search (Simple)").
                AsRequired(pOauthToken, pSearchTerm).
                AsOptional(pMaxNumberOfSearchPages, pSinceId, pLang, pGeoCode, pIgnoreRateLimitErrors).
                SetNotes($"{searchString} to search for matching Tweets. You may perform 180 queries per 15 minute window, each page of (up to) 100 search results will use up one query. Note that as per the {searchDocs}, this searches against a sampling of recent Tweets published in the past 7 days.<br/><br/>  The query can have operators that modify its behaviour. Check available operators here {searchOperators}. <br/><br/>This table contains a minimal set of columns likely to be useful in most circumstances.").
                SetTags("Common Tables").
                SetSchemaColumnsFixed(SELS_Search_Simple, eSchemaErrorMode.Error);

            tables.AddTableDefinition("SearchAdvanced", "Search (All Columns)").
                AsRequired(pOauthToken, pSearchTerm).
                AsOptional(pMaxNumberOfSearchPages, pSinceId, pLang, pGeoCode, pIgnoreRateLimitErrors).
                SetNotes($"{searchString} to search for matching Tweets. You may perform 180 queries per 15 minute window, each page of (up to) 100 search results will use up one query. Note that as per the {searchDocs}, this searches against a sampling of recent Tweets published in the past 7 days.<br/><br/> The query can have operators that modify its behaviour. Check available operators here {searchOperators}. <br/><br />This table contains almost all the data returned by the Twitter API.").
                SetSchemaColumnsFixed(SELS_Search_Advanced, eSchemaErrorMode.Error).
                SetTags("Advanced Tables");

            // Requires a search term like the Search tables, but takes none of their paging,
            // language, geocode or since_id options. The only optional parameter is the rate-limit
            // switch.
            tables.AddTableDefinition("UserSearch").
                AsRequired(pOauthToken, pSearchTerm).
                AsOptional(pIgnoreRateLimitErrors).
                SetNotes($"Uses {buildLink(rootDocLink + "/accounts-and-users/follow-search-get-users/api-reference/get-users-search", "this")} to provide a simple, relevance-based search interface to public user accounts on Twitter which will return up to 1000 matching results.<br /><br />Try querying by topical interest, full name, company name, location, or other criteria. Exact match searches are not supported.<br /><br />The API supports 900 of these requests per rate limit window (15 minutes), each returning up to 20 results and the connector will try to make as many requests as are needed to get all the matches.").
                SetSchemaColumnsFixed(SELS_UserSearch, eSchemaErrorMode.Error).
                SetTags("Advanced Tables");

            // Declared with only the OAuth token, with no tags and no fixed schema.
            tables.AddTableDefinition("RateLimit").
                AsRequired(pOauthToken).
                SetNotes($"Returns the current rate limits for the different API end points.<br /><br />You can see the API rate limits {buildLink(rootDocLink + "/basics/rate-limiting", "here")} but please note that depending on how the table is designed it may use one or more API calls in the background to fill a table request.");

            // The only table that takes the tweet ID list, and one of three that accept the
            // cache-age parameter.
            tables.AddTableDefinition("TweetLookup").
                AsRequired(pOauthToken, pTweetIds).
                AsOptional(pMaxCacheAgeInHours).
                AsOptional(pIgnoreRateLimitErrors).
                SetNotes($"{getStatusesString} to get the data for up to 100 comma separated list of Tweet IDs. You can make 900 of these requests per rate limit window (15 minutes).").
                SetTags("Common Tables");

            // The definition is kept in a local so its info table can be linked to it below. The
            // optional request stamp lets a caller label this call for Post_UserLookup_Info to
            // report on.
            TableDefinition userLookupTable = tables.AddTableDefinition(TABLE_UserLookup).
                AsRequired(pOauthToken, pUserScreenNames).
                AsOptional(pMaxCacheAgeInHours, pRequestStamp, pIgnoreRateLimitErrors).
                SetNotes($"Uses {buildLink(rootDocLink + "/accounts-and-users/follow-search-get-users/api-reference/get-users-lookup", "this")} to look up information about the user. The Twitter API supports 900 of these requests per rate limit window (15 minutes) and each can look up up to 100 users.<br /><br />The connector will make as many API requests as it can in the background to retrieve as many of the comma separated list of usernames specified.<br /><br />This might result in a rate limit being reached which you can check using the Post_UserLookup_Info table. Note that these 900 calls per 15 minutes are also shared with the UserLookupById table.").
                SetTags("Common Tables");

            // Built with new rather than tables.AddTableDefinition, so it is attached only as a
            // linked table of UserLookup. It requires the same pRequestStamp instance that is
            // optional on the parent, which is what pairs the two calls. Unlike the FollowerIds
            // and FriendIds info tables, it and its ById counterpart get no special table
            // requirements here.
            TableDefinition postUserLookupInfo = new TableDefinition(TABLE_Post_UserLookup_Info, "Post_UserLookup_Info (Beta)").
                AsRequired(this.pRequestStamp).
                SetNotes($"Returns info about the call made to UserLookup with the {this.pRequestStamp.Key} parameter, for example whether the call was rate limited and the cursor to retrieve the next set of results.<br /><br />This should be called after the UserLookup table with the same request stamp parameter.").
                SetTags("Common Tables");
            userLookupTable.AddLinkedTable(postUserLookupInfo);

            // Mirrors UserLookup but takes numeric user IDs, validated by the integer CSV rule,
            // instead of screen names.
            TableDefinition userLookupByIdTable = tables.AddTableDefinition(TABLE_UserLookupById).
                AsRequired(pOauthToken, pUserIds).
                AsOptional(pMaxCacheAgeInHours, pRequestStamp, pIgnoreRateLimitErrors).
                SetNotes($"{getStatusesString} to look up information about the user. The Twitter API supports 900 of these requests per rate limit window (15 minutes) and each can look up up to 100 users.<br /><br />The connector will make as many API requests as it can in the background to retrieve as many of the comma separated list of usernames specified.<br /><br />This might result in a rate limit being reached which you can check using the Post_UserLookupById_Info table. Note that these 900 calls per 15 minutes are also shared with the UserLookup table.").
                SetTags("Common Tables");

            // Paired with UserLookupById through the same request stamp, following the same
            // pattern as the UserLookup info table above.
            TableDefinition postUserLookupByIdInfo = new TableDefinition(TABLE_Post_UserLookupById_Info, "Post_UserLookupById_Info (Beta)").
                AsRequired(this.pRequestStamp).
                SetNotes($"Returns info about the call made to UserLookupById with the {this.pRequestStamp.Key} parameter, for example whether the call was rate limited and the cursor to retrieve the next set of results.<br /><br />This should be called after the UserLookupById table with the same request stamp parameter.").
                SetTags("Common Tables");
            userLookupByIdTable.AddLinkedTable(postUserLookupByIdInfo);

            tables.AddTableDefinition("Mentions").
                AsRequired(pOauthToken).
                AsOptional(pSinceId, pMaxId, pIgnoreRateLimitErrors).
                SetNotes($"Uses {buildLink(rootDocLink + "/tweets/timelines/api-reference/get-statuses-mentions_timeline", "this")} to return up to the 800 most recent mentions (tweets containing a user's @screen_name) for the authenticating user. Each request to the API can return up to 200 results and 75 of these requests per rate limit window (15 minutes).").
                SetTags("Common Tables").
                SetSchemaColumnsFixed(SELS_Mentions, eSchemaErrorMode.Error);

            tables.AddTableDefinition("RetweetsOfMe").
                AsRequired(pOauthToken).
                AsOptional(pSinceId, pIgnoreRateLimitErrors).
                SetNotes($"Uses {buildLink(rootDocLink + "/tweets/post-and-engage/api-reference/get-statuses-retweets_of_me", "this")} to return the most recent tweets authored by the authenticating user that have recently been retweeted by others. You can make 75 of these requests per rate limit window (15 minutes).").
                SetTags("Common Tables");

            // Exactly one of screen name or user id must be supplied; supplying both or neither
            // does not satisfy the parameter set.
            tables.AddTableDefinition("Followers").
                AsRequired(pOauthToken).
                AsExactlyOneOf(pUserScreenName, pUserId).
                AsOptional(pIgnoreRateLimitErrors).
                SetTags("Common Tables").
                SetNotes($"Uses {buildLink(rootDocLink + "/accounts-and-users/follow-search-get-users/api-reference/get-followers-list", "this")} to return a collection of users following the specified user.<br /><br />In the background, the connector can make up to 15 API calls per 15 minute window, each of which can return up to 200 users.");
            // The table's name is recorded in tablesWhichRemoveUserIdIfUserNameSpecified.
            // Followers, FollowerIds, FriendIds and Following are added, but UserTimeline is not,
            // even though it takes the same exactly-one-of pair.
            tablesWhichRemoveUserIdIfUserNameSpecified.Add("Followers");

            // Created with new rather than through the table set, so linking and flags can be
            // applied before it is registered further down.
            TableDefinition followerIds = new TableDefinition(TABLE_FollowerIds).
                AsRequired(pOauthToken).
                AsExactlyOneOf(pUserScreenName, pUserId).
                AsOptional(pIgnoreRateLimitErrors, pCursor, pRequestStamp).
                SetNotes($"Uses {buildLink(rootDocLink + "/accounts-and-users/follow-search-get-users/api-reference/get-followers-ids", "this")} to return a collection of user IDs for every user following the specified user. 15 APIs calls can be made for this resource per 15 minute window and each response can contain up to 5000 IDs.<br /><br />You can use the Post_FollowerIds_Info table after calling this with a requestStamp to establish if this call was rate limited and what cursor value to pick up with on the next reload.").
                SetTags("Common Tables");
            // Added by the TABLE_FollowerIds constant, whereas Followers and Following are added
            // by string literal.
            tablesWhichRemoveUserIdIfUserNameSpecified.Add(TABLE_FollowerIds);

            // FriendIds is built with explicit parameter sets instead of the fluent calls. Unlike
            // FollowerIds, it does not take ignoreRateLimitErrors.
            TableDefinition friendIds = new TableDefinition(TABLE_FriendIds).
                AddParameterSets(ParameterSetCreator.Required(pOauthToken), ParameterSetCreator.ExactlyOneOf(pUserScreenName, pUserId), ParameterSetCreator.Optional(pCursor, pRequestStamp)).
                SetNotes($"Uses {buildLink(rootDocLink + "/accounts-and-users/follow-search-get-users/api-reference/get-friends-ids", "this")} to return a collection of user IDs for every user the specified user is following. 15 APIs calls can be made for this resource per 15 minute window and each response can contain up to 5000 IDs.<br /><br />You can use the Post_FriendIds_Info table after calling this with a requestStamp to establish if this call was rate limited and what cursor value to pick up with on the next reload.").
                SetTags("Common Tables");
            tablesWhichRemoveUserIdIfUserNameSpecified.Add(TABLE_FriendIds);

            // The two info tables below follow the same shape as the UserLookup ones: only the
            // request stamp is required, and each reports on the parent call with the matching
            // stamp.
            TableDefinition postFriendIdsInfo = new TableDefinition(TABLE_Post_FriendIds_Info, "Post_FriendIds_Info (Beta)").
                AsRequired(pRequestStamp).
                SetNotes($"Returns info about the call made to FriendIds with the {this.pRequestStamp.Key} parameter, for example whether the call was rate limited and the cursor to retrieve the next set of results.<br /><br />This should be called after the FriendIds table with the same request stamp parameter.").
                SetTags("Common Tables");

            TableDefinition postFollowerIdsInfo = new TableDefinition(TABLE_Post_FollowerIds_Info, "Post_FollowerIds_Info (Beta)").
                AsRequired(pRequestStamp).
                SetNotes($"Returns info about the call made to FollowerIds with the {this.pRequestStamp.Key} parameter, for example whether the call was rate limited and the cursor to retrieve the next set of results.<br /><br />This should be called after the FollowerIds table with the same request stamp parameter.").
                SetTags("Common Tables");
            // Both info tables are marked as needing the data their parents store, and the parents
            // as storing state for them. The flags are set before the tables are
            // linked and registered below, so the settings are in place when the parents are added
            // to the table set.
            postFollowerIdsInfo.AddSpecialTableRequirements(eSpecialTableRequirement.RequiresStoredDataFromRelatedTable);
            postFriendIdsInfo.AddSpecialTableRequirements(eSpecialTableRequirement.RequiresStoredDataFromRelatedTable);

            // Each info table is linked to its own parent only: Post_FriendIds_Info to FriendIds,
            // Post_FollowerIds_Info to FollowerIds.
            friendIds.AddLinkedTable(postFriendIdsInfo);
            followerIds.AddLinkedTable(postFollowerIdsInfo);

            friendIds.AddSpecialTableRequirements(eSpecialTableRequirement.CanStoreStateForRelatedTable);
            followerIds.AddSpecialTableRequirements(eSpecialTableRequirement.CanStoreStateForRelatedTable);

            // Only now do the two parents enter the table set, after linking and the flags above.
            // Their info tables are not passed to the table set here.
            tables.AddTableDefinition(followerIds);
            tables.AddTableDefinition(friendIds);

            // Same parameter shape as Followers and backed by the friends-list endpoint. Its name
            // is also added to the user-id removal set.
            tables.AddTableDefinition("Following").
                AsRequired(pOauthToken).
                AsExactlyOneOf(pUserScreenName, pUserId).
                AsOptional(pIgnoreRateLimitErrors).
                SetTags("Common Tables").
                SetNotes($"Uses {buildLink(rootDocLink + "/accounts-and-users/follow-search-get-users/api-reference/get-friends-list", "this")} to return a collection of users the specified user is following (otherwise known as their \"friends\").<br /><br />In the background the connector can make up to 15 API calls per 15 minute window, each of which can return up to 200 users.");
            tablesWhichRemoveUserIdIfUserNameSpecified.Add("Following");

            // Takes its own page-count parameter, so its default of 16 pages and per-page size of
            // 200 apply only here.
            tables.AddTableDefinition("UserTimeline").
                AsRequired(pOauthToken).
                AsExactlyOneOf(pUserScreenName, pUserId).
                AsOptional(pSinceId, pMaxId, pMaxNumUserTimelinePages, pIgnoreRateLimitErrors).
                SetNotes($"Uses {buildLink(rootDocLink + "/tweets/timelines/api-reference/get-statuses-user_timeline", "this")} to return up to the 3200 most recent Tweets posted by the user indicated by the username parameter. Each request to the API can return up to 200 results and 900 of these requests per rate limit window (15 minutes).").
                SetTags("Common Tables");

            // Unlike the other timeline tables it does not accept ignoreRateLimitErrors, and it
            // takes no user parameters because it reads the authenticated user's timeline.
            tables.AddTableDefinition("HomeTimeline").
                AsRequired(pOauthToken).
                AsOptional(pSinceId, pMaxId).
                SetNotes($"Uses {buildLink(rootDocLink + "/tweets/timelines/api-reference/get-statuses-home_timeline", "this")} to return up to the 800 most recent Tweets posted by the authenticated user. Each request to the API can return up to 200 results and 15 of these requests per rate limit window (15 minutes).").
                SetTags("Common Tables");

            tables.AddTableDefinition("DirectMessages").
                AsRequired(pOauthToken).
                AsOptional(pMaxResults, pIgnoreRateLimitErrors).
                SetNotes($"Uses {buildLink(rootDocLink + "/direct-messages/sending-and-receiving/api-reference/list-events", "this")} to return Direct Message events (both sent and received) within the last 30 days. Sorted in reverse-chronological order. This will use 1 API call per 50 results returned and 15 of these requests can be made per rate limit window (15 minutes).").
                SetTags("Advanced Tables");

            // The screen name is optional here rather than part of an exactly-one-of pair, and
            // user id is not offered. Leaving the name out targets the authenticated user, as the
            // notes state.
            tables.AddTableDefinition("Favorites").
                AsRequired(pOauthToken).
                AsOptional(pUserScreenName, pSinceId, pMaxId, pIgnoreRateLimitErrors).
                SetNotes($"Uses {buildLink(rootDocLink + "/tweets/post-and-engage/api-reference/get-favorites-list", "this")} to return a collection of the Tweets favourited (liked) by the authenticated or other user (if specified). Returns up to 200 Tweets. You can make 75 of these requests are permitted per rate limit window (15 minutes).").
                SetTags("Common Tables");

            // This and the remaining tables use AddParameterSets with ParameterSetCreator directly
            // instead of the fluent AsRequired call.
            tables.AddTableDefinition("LocationsWithTrends").
                AddParameterSets(ParameterSetCreator.Required(pOauthToken)).
                SetNotes($"Uses {buildLink(rootDocLink + "/trends/locations-with-trending-topics/api-reference/get-trends-available", "this")} to return the locations that Twitter has trending topic information for. The response is a collection of locations that encode the location's {buildLink("https://developer.yahoo.com/geo/geoplanet/", "WOEID")} and some other human-readable information such as a canonical name and country the location belongs in.<br /><br />You can make 75 of these requests per rate limit window (15 minutes).").
                SetTags("GEO");

            // Latitude and longitude are both required, and each is bounded by the Minimum and
            // Maximum set when the parameters were created.
            tables.AddTableDefinition("TrendsNearLocation").
                AddParameterSets(ParameterSetCreator.Required(pOauthToken, pLat, pLong)).
                SetNotes($"Uses {buildLink(rootDocLink + "/trends/locations-with-trending-topics/api-reference/get-trends-closest", "this")} to return the locations that Twitter has trending topic information for, closest to a specified location. The response is a collection of locations that encode the location's WOEID and some other human-readable information such as a canonical name and country the location belongs in.<br /><br />A WOEID is a {buildLink("https://developer.yahoo.com/geo/geoplanet/", "Yahoo! Where On Earth ID")}.<br /><br />You can make 75 of these requests per rate limit window (15 minutes).").
                SetTags("GEO");

            // The WOEID is required and has type None, so no numeric typing is applied to it.
            tables.AddTableDefinition("TrendsForPlace").
                AddParameterSets(ParameterSetCreator.Required(pOauthToken, pWOEID)).
                SetNotes($"Uses {buildLink(rootDocLink + "/trends/trends-for-location/api-reference/get-trends-place", "this")} to return the top 10 trending topics for a specific {buildLink("https://developer.yahoo.com/geo/geoplanet/", "WOEID")}, if trending information is available for it.<br /><br/>You can make 75 of these requests per rate limit window (15 minutes). This information is cached for 5 minutes, requesting more frequently than that will not return any more data, and will count against your rate limit usage.").
                SetTags("GEO");

            // SetIsRaw marks this table as returning the raw response of the user's GET request.
            // rootDocLink falls back to an empty string before it is passed to buildLink.
            tables.AddTableDefinition("CustomRequest").
                AddParameterSets(ParameterSetCreator.Required(pOauthToken, pCustomRequest)).
                SetNotes($"Make any custom request to the Twitter REST API Version 1.1. See the {buildLink(rootDocLink ?? "", "this")} for more information.").
                SetIsRaw().
                SetTags("Advanced Tables");
        }
    }
}
