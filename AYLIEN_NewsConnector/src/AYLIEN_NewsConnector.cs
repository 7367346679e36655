/*
 * Exposes the AYLIEN News API as a set of named tables: search, single story, related stories,
 * coverage, time series, trends and a connection check. PopulateTableSet must run first, because
 * it creates the shared HTTP helper, hooks the header callback and builds the parameter objects.
 * onRequestTable then copies the validated parameter values into a per-request Inputs and builds a
 * query string for the requested table. It hands that query to one of three writers, each of which
 * waits on a throttler keyed by the app id before calling the API. Every request carries a State
 * holding the app id and key, which onConfigureRequest turns into authentication headers, and JSON
 * replies are converted to XML under a DATA root before rows are selected.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces;

namespace AYLIEN_NewsConnector
{
    /// <summary>
    /// Connector that turns each table request into one or more throttled GET calls and writes the
    /// selected nodes out as DataTables.
    /// </summary>
    public class AYLIEN_NewsConnector : APIConnectorBase
    {
        /// <summary>
        /// Minimum spacing between calls, derived from the calls-per-minute limit declared below;
        /// it is shared by every throttler this class creates.
        /// </summary>
        private readonly int msBetweenReqs = Throttling.MsFromMaxCallsPerMinute(DEFAULT_MAX_NEWS_CALLS_PER_MINUTE);

        private const int DEFAULT_MAX_NEWS_CALLS_PER_MINUTE = 60;
        /// <summary>
        /// Used both as the per_page value sent to the API and as the cap against which a smaller
        /// maxResults replaces the page size in Search.
        /// </summary>
        private const int NewsPageSize = 100;

        /// <summary>
        /// Format applied to the publishedAfter and publishedBefore dates before they are sent as
        /// published_at.start and published_at.end.
        /// </summary>
        private static readonly string ISO8601Format = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET;
        /// <summary>
        /// Column names that GetAdditionalFields splits into timestamp, date and time fields; any
        /// other column gets no extra fields.
        /// </summary>
        private static readonly IList<string> DATE_COLS = new List<string> { "publishedAt", "facebook_fetched_at", "google_plus_fetched_at", "linkedin_fetched_at", "reddit_fetched_at" };

        #region Parameters

        /// <summary>
        /// Per-request snapshot of parameter values, filled inside the validation callback so the
        /// later steps of that request work on their own copy.
        /// </summary>
        private class Inputs
        {
            internal string newsAppId;
            internal string newsAppKey;

            /// <summary>
            /// Nullable because the parameter may be blank; newsMaxResults falls back to 0 where
            /// the Search call reads it.
            /// </summary>
            internal int? newsTimeBack;
            internal int? newsMaxResults;

            internal string newsText;
            internal string newsLanguage;
            internal string newsAuthorName;
            internal string newsStoryId;
            internal string newsTimeBackUnits;
            internal string newsField;

            internal DateTime? newsPublishedAfter;
            internal DateTime? newsPublishedBefore;

            /// <summary>
            /// Builds a fresh State from the app id and key on each access; that object is what the
            /// HTTP helper passes back to onConfigureRequest.
            /// </summary>
            public State News => new State(newsAppId, newsAppKey);
        }

        /// <summary>
        /// Immutable credential pair carried as the request state through the HTTP helper.
        /// </summary>
        private class State
        {
            public State(string appId, string appKey)
            {
                AppId = appId;
                AppKey = appKey;
            }

            public string AppId { get; }
            public string AppKey { get; }
        }

        /// <summary>
        /// Parameter definitions created in PopulateTableSet and read back in onRequestTable; they
        /// are shared across requests, which is why values are copied out into Inputs.
        /// </summary>
        private ParameterSimple pNewsAppId;
        private ParameterSimple pNewsAppKey;
        private ParameterSimple pNewsText;
        private ParameterSimple pNewsPublishedAfter;
        private ParameterSimple pNewsPublishedBefore;
        private ParameterSimple pNewsLanguage;
        private ParameterSimple pNewsAuthorName;
        private ParameterSimple pNewsStoryId;
        private ParameterSimple pNewsTimeBack;
        private ParameterSimple pNewsTimeBackUnits;
        private ParameterSimple pNewsField;
        private ParameterSimple pNewsMaxResults;

        #endregion

        public override string APIVersion => "v1";

        public override string HelpUrl => ConvertHelpIdToURL("helpid:AylienNews_connector");

        public override string Name => "Garvovex AYLIEN News Connector";

        /// <summary>
        /// Assigned in PopulateTableSet; every writer method uses it, so requests depend on that
        /// method having run first.
        /// </summary>
        private IHttpHelper _httpHelper;

        /// <summary>
        /// Creates the HTTP helper, subscribes the header callback, defines every parameter with
        /// its mode, type and validation, and registers the tables with the parameters each
        /// accepts.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            _httpHelper = HostServices.GetHttpHelper();
            // Every request made through this helper passes through onConfigureRequest, which adds
            // the credentials as headers.
            _httpHelper.ConfigureRequest += onConfigureRequest;

            // The app id and app key are the only connection parameters, and both are required by
            // every table.
            pNewsAppId = new ParameterSimple("appId")
            {
                Label = "API app id",
                ParameterMode = eInputParameterMode.REQUIRED_MOST_RECENT_IS_DEFAULT,
                Encrypted = true,
                Type = eInputParameterType.STRING,
                Notes = "Please enter your AYLIEN News API app id.",
                IsConnectionParam = true
            };

            pNewsAppKey = new ParameterSimple("appKey")
            {
                Label = "API app key",
                ParameterMode = eInputParameterMode.REQUIRED_MOST_RECENT_IS_DEFAULT,
                Encrypted = true,
                Type = eInputParameterType.STRING,
                UiType = eParameterExUIType.LONG_TEXT,
                Notes = "Please enter your AYLIEN News API app key.",
                IsConnectionParam = true
            };

            pNewsText = new ParameterSimple("text")
            {
                Label = "Text keyword",
                ParameterMode = eInputParameterMode.OPTIONAL,
                Type = eInputParameterType.STRING,
                Notes = "Find stories whose title or body contains a specific keyword. Note this supports boolean operators (e.g. startup AND (raise OR raised OR raising OR raises))."
            };

            pNewsPublishedAfter = new ParameterSimple("publishedAfter")
            {
                Label = "Published after",
                ParameterMode = eInputParameterMode.OPTIONAL,
                Type = eInputParameterType.ISO_DATE,
                Notes = "Find stories whose 'published at' is greater than the specified value."
            };

            pNewsPublishedBefore = new ParameterSimple("publishedBefore")
            {
                Label = "Published before",
                ParameterMode = eInputParameterMode.OPTIONAL,
                Type = eInputParameterType.ISO_DATE,
                Notes = "Find stories whose 'published at' is less than the specified value."
            };
            // Ties publishedBefore to publishedAfter through a start-date rule, so the pair is
            // checked together rather than each on its own.
            pNewsPublishedBefore.AddValidationRule(new ValidateStartDate(pNewsPublishedAfter));

            pNewsLanguage = new ParameterSimple("language")
            {
                Label = "Language",
                ParameterMode = eInputParameterMode.OPTIONAL,
                Type = eInputParameterType.STRING,
                UiType = eParameterExUIType.DROP_DOWN,
                Notes = "Find stories whose language is the specified value."
            };
            // Only these values pass validation; "any" is later mapped to an empty language in
            // onRequestTable.
            pNewsLanguage.SetPossibleValues("any", "en", "de", "fr", "it", "es", "pt").
                SetValidateAgainstPossibleVals();

            pNewsAuthorName = new ParameterSimple("authorName")
            {
                Label = "Author Name",
                ParameterMode = eInputParameterMode.OPTIONAL,
                Type = eInputParameterType.STRING,
                Notes = "Find stories whose author full name contains the specified value."
            };

            pNewsStoryId = new ParameterSimple("storyId")
            {
                Label = "Story Id",
                ParameterMode = eInputParameterMode.OPTIONAL,
                Type = eInputParameterType.STRING,
                Notes = "Single news story id"
            };
            // A story id must pass both a length rule of 50 and a numeric rule.
            pNewsStoryId.AddValidationRule(new LengthValidationRule(50));
            pNewsStoryId.AddValidationRule(new NumericValidationRule());

            // Combined with timeBackUnits in the TimeSeries request; for example, 7 with MONTH
            // becomes the start expression NOW-7MONTHS/MONTH.
            pNewsTimeBack = new ParameterSimple("timeBack")
            {
                Label = "Time to go back",
                ParameterMode = eInputParameterMode.OPTIONAL,
                Type = eInputParameterType.INT,
                DefaultValue = "7",
                Minimum = 1,
                Notes = "How far back in time to go e.g. 7 DAYS."
            };

            pNewsTimeBackUnits = new ParameterSimple("timeBackUnits")
            {
                Label = "Units for time to go back",
                ParameterMode = eInputParameterMode.OPTIONAL,
                Type = eInputParameterType.STRING,
                UiType = eParameterExUIType.DROP_DOWN,
                Notes = "Units for time to go back e.g. HOUR, DAY etc."
            };
            pNewsTimeBackUnits.SetPossibleValues("YEAR", "MONTH", "DAY", "HOUR", "MINUTE").
                SetValidateAgainstPossibleVals();
            // Index 1 of the possible values YEAR, MONTH, DAY, HOUR, MINUTE, so the default unit
            // is MONTH.
            pNewsTimeBackUnits.DefaultValue = pNewsTimeBackUnits.PossibleValues.ElementAt(1).Value;


            pNewsField = new ParameterSimple("field")
            {
                Label = "Field",
                ParameterMode = eInputParameterMode.OPTIONAL,
                Type = eInputParameterType.STRING,
                UiType = eParameterExUIType.DROP_DOWN,
                Notes = "Specify the trend field."
            };
            // Restricts the Trends field to this fixed list through validation against the
            // possible values.
            pNewsField.SetPossibleValues(new[]
            {
                "author.name",
                "source.name",
                "source.domain",
                "keywords",
                "entities.title.text",
                "entities.title.type",
                "entities.title.links.dbpedia",
                "entities.body.text",
                "entities.body.type",
                "entities.body.links.dbpedia",
                "hashtags",
                "categories.id",
                "sentiment.title.polarity",
                "sentiment.body.polarity"
            }).SetValidateAgainstPossibleVals();
            
            // Caps the total number of rows read across all pages of Search, within the range 1 to
            // 10000, with a default of 500.
            pNewsMaxResults = new ParameterSimple("maxResults")
            {
                Label = "Max results",
                ParameterMode = eInputParameterMode.OPTIONAL,
                Type = eInputParameterType.INT,
                DefaultValue = "500",
                Minimum = 1,
                Maximum = 10000,
                Notes = $"Value should be between {1} and {10000}. If left blank defaults to {"500"}."
            };

            // Registers the connection-check table, which reports its outcome in the authenticated
            // and error_message columns.
            if (!HostServices.Environment.IsRunningIntegratedInSense)
            {
                ts.AddTableDefinition("CanAuthenticate").SetIsConnectionCheckTable("authenticated", "true", "error_message")
                    .AsRequired(pNewsAppId, pNewsAppKey).SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));
            }
            else
            {
                ts.AddTableDefinition("CanAuthenticate").SetIsConnectionCheckTable("authenticated", "true", "error_message")
                    .AsRequired(pNewsAppId, pNewsAppKey).SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));
            }
            
            // Search is the only table read page by page with a cursor; every other table below is
            // served by a single request.
            ts.AddTableDefinition("Search").AsRequired(pNewsAppId, pNewsAppKey).AsOptional(pNewsText, pNewsPublishedAfter, pNewsPublishedBefore, pNewsLanguage, pNewsAuthorName, pNewsMaxResults).SetNotes("Allows you to search for news stories. Some parameters support boolean operators - see <a href='https://newsapi.aylien.com/docs/boolean-operators' target='_blank'>here</a>.");
            ts.AddTableDefinition("Story").AsRequired(pNewsAppId, pNewsAppKey).AsRequired(pNewsStoryId).SetNotes("Retrieves a specific story by ID.");
            ts.AddTableDefinition("RelatedSearch").AsRequired(pNewsAppId, pNewsAppKey).AsRequired(pNewsStoryId).AsOptional(pNewsPublishedAfter, pNewsPublishedBefore, pNewsLanguage, pNewsAuthorName).SetNotes("Retrieves stories related to a specific story ID.");
            ts.AddTableDefinition("Coverage").AsRequired(pNewsAppId, pNewsAppKey).AsRequired(pNewsStoryId).SetNotes("Retrieves coverages for a story.");
            // TimeSeries uses timeBack and its units instead of explicit published dates.
            ts.AddTableDefinition("TimeSeries").AsRequired(pNewsAppId, pNewsAppKey).AsOptional(pNewsText).AsOptional(pNewsTimeBack, pNewsTimeBackUnits, pNewsLanguage, pNewsAuthorName).SetNotes("Retrieves time series. Some parameters support boolean operators - see <a href='https://newsapi.aylien.com/docs/boolean-operators' target='_blank'>here</a>.");
            ts.AddTableDefinition("Trends").AsRequired(pNewsAppId, pNewsAppKey).AsRequired(pNewsField).AsOptional(pNewsLanguage, pNewsAuthorName).SetNotes("Used for finding trends.");
        }

        /// <summary>
        /// Runs before each request, reading the credentials from the State the caller passed in,
        /// so every call must supply a State for the cast to yield the id and key.
        /// </summary>
        private void onConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
        {
            var state = e.State as State;
            e.WebRequest.Headers.Add("X-AYLIEN-NewsAPI-Application-ID", state.AppId);
            e.WebRequest.Headers.Add("X-AYLIEN-NewsAPI-Application-Key", state.AppKey);
            // Asks for JSON, which the writers convert to XML before selecting rows.
            e.WebRequest.Accept = "application/json";
        }

        /// <summary>
        /// Validates and captures the inputs, then builds the query for the named table and
        /// dispatches it to the matching writer; an unknown table name throws.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            var inputs = new Inputs();

            // Values are read inside this callback so that validation and the reading of current
            // values happen together under the helper's thread-safe update.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                inputs.newsAppId = pNewsAppId.CurrentValue;
                inputs.newsAppKey = pNewsAppKey.CurrentValue;
                inputs.newsText = pNewsText.CurrentValue;
                inputs.newsPublishedAfter = pNewsPublishedAfter.CurrentValueAsDate();
                inputs.newsPublishedBefore = pNewsPublishedBefore.CurrentValueAsDate();
                inputs.newsLanguage = pNewsLanguage.CurrentValue;
                inputs.newsAuthorName = pNewsAuthorName.CurrentValue;
                inputs.newsStoryId = pNewsStoryId.CurrentValue;
                inputs.newsTimeBack = pNewsTimeBack.CurrentValueAsInt();
                inputs.newsTimeBackUnits = pNewsTimeBackUnits.CurrentValue;
                inputs.newsField = pNewsField.CurrentValue;
                inputs.newsMaxResults = pNewsMaxResults.CurrentValueAsInt();

            });

            // The drop-down value "any" is sent as an empty language[] value instead of a language
            // code.
            if (inputs.newsLanguage == "any") inputs.newsLanguage = "";

            switch (r.TableName)
            {
                case "CanAuthenticate":
                    // A one-result search for fixed text; the credentials count as valid when this
                    // request completes without an exception.
                    var authUrl = "https://api.newsapi.aylien.com/api/v1/stories?text=" + Web.UrlEncode("test authentication") + "&per_page=1";
                    WriteAuthCheckTable(authUrl, inputs.News, inputs, r);
                    break;

                case "Search":
                    // Preview applies only when the request comes from the data-load editor
                    // preload while the environment reports IsRunningIntegratedInSense.
                    bool isPreview = r.Environment == eEnvironment.ENV_DATA_LOAD_EDITOR_PRELOAD &&
                                     HostServices.Environment.IsRunningIntegratedInSense;
                    var pagesize = NewsPageSize;
                    if (isPreview) pagesize = CONSTS.SENSE_PREVIEW_ROW_LIMIT;
                    // A maxResults below the page size replaces the page size, even in preview;
                    // for example, maxResults 40 sends per_page 40, while maxResults 500 keeps 100
                    // per page.
                    if ( inputs.newsMaxResults.GetValueOrDefault() < NewsPageSize && inputs.newsMaxResults != null) pagesize = inputs.newsMaxResults.Value;

                    // Kept as a List rather than a built string because WriteLoopedTableInternal
                    // appends and replaces the cursor parameter in it for each page.
                    var qs = new List<Param>
                    {
                        new Param("text", inputs.newsText, true),
                        new Param("published_at.start", inputs.newsPublishedAfter.HasValue ? inputs.newsPublishedAfter.Value.EXT_ToStringInvariant(ISO8601Format) : "", true),
                        new Param("published_at.end", inputs.newsPublishedBefore.HasValue ? inputs.newsPublishedBefore.Value.EXT_ToStringInvariant(ISO8601Format) : "", true),
                        new Param("language[]", inputs.newsLanguage, true),
                        new Param("author.name", inputs.newsAuthorName, true),
                        new Param("per_page", pagesize),
                        new Param("return[]", "id", true),
                        new Param("return[]", "title", true),
                        new Param("return[]", "source", true),
                        new Param("return[]", "author", true),
                        new Param("return[]", "keywords", true),
                        new Param("return[]", "hashtags", true),
                        new Param("return[]", "characters_count", true),
                        new Param("return[]", "words_count", true),
                        new Param("return[]", "sentences_count", true),
                        new Param("return[]", "paragraphs_count", true),
                        new Param("return[]", "social_shares_count", true),
                        new Param("return[]", "sentiment", true),
                        new Param("return[]", "language", true),
                        new Param("return[]", "published_at", true),
                        new Param("return[]", "links", true)
                    };

                    // Rows land under //DATA/stories because the JSON reply is wrapped in a DATA
                    // root element before selection.
                    WriteLoopedTableInternal("https://api.newsapi.aylien.com/api/v1/stories", qs, inputs.News, inputs, r,
                        "//DATA/stories", SELS.News, inputs.newsMaxResults ?? 0, isPreview);
                    break;

                case "Story":
                    // Requests a single story through id[], including the body field that the list
                    // tables do not ask for.
                    var qs3 = Param.Get(
                        new Param("id[]", inputs.newsStoryId, true),
                        new Param("return[]", "id", true),
                        new Param("return[]", "title", true),
                        new Param("return[]", "body", true),
                        new Param("return[]", "author", true),
                        new Param("return[]", "language", true),
                        new Param("return[]", "published_at", true),
                        new Param("return[]", "links", true));
                    WriteTableInternal(
                        "https://api.newsapi.aylien.com/api/v1/stories" + qs3, inputs.News, inputs, r, "//DATA/stories", SELS.NewsStory);
                    break;

                case "RelatedSearch":
                    // Sends per_page but reads only one reply, so any rows beyond the first page
                    // are not fetched.
                    var qs2 = Param.Get(
                        new Param("story_id", inputs.newsStoryId, true),
                        new Param("published_at.start", inputs.newsPublishedAfter.HasValue ? inputs.newsPublishedAfter.Value.EXT_ToStringInvariant(ISO8601Format) : "", true),
                        new Param("published_at.end", inputs.newsPublishedBefore.HasValue ? inputs.newsPublishedBefore.Value.EXT_ToStringInvariant(ISO8601Format) : "", true),
                        new Param("language[]", inputs.newsLanguage, true),
                        new Param("author.name", inputs.newsAuthorName, true),
                        new Param("per_page", NewsPageSize),
                        new Param("return[]", "id", true),
                        new Param("return[]", "title", true),
                        new Param("return[]", "source", true),
                        new Param("return[]", "author", true),
                        new Param("return[]", "keywords", true),
                        new Param("return[]", "hashtags", true),
                        new Param("return[]", "characters_count", true),
                        new Param("return[]", "words_count", true),
                        new Param("return[]", "sentences_count", true),
                        new Param("return[]", "paragraphs_count", true),
                        new Param("return[]", "social_shares_count", true),
                        new Param("return[]", "sentiment", true),
                        new Param("return[]", "language", true),
                        new Param("return[]", "published_at", true),
                        new Param("return[]", "links", true));
                    WriteTableInternal(
                        "https://api.newsapi.aylien.com/api/v1/related_stories" + qs2, inputs.News, inputs, r, "//DATA/related_stories", SELS.News);
                    break;

                case "Coverage":

                    var qs4 = Param.Get(
                       new Param("story_id", inputs.newsStoryId, true),
                       new Param("per_page", NewsPageSize),
                       new Param("return[]", "id", true),
                       new Param("return[]", "title", true),
                       new Param("return[]", "source", true),
                       new Param("return[]", "author", true),
                       new Param("return[]", "keywords", true),
                       new Param("return[]", "hashtags", true),
                       new Param("return[]", "characters_count", true),
                       new Param("return[]", "words_count", true),
                       new Param("return[]", "sentences_count", true),
                       new Param("return[]", "paragraphs_count", true),
                       new Param("return[]", "social_shares_count", true),
                       new Param("return[]", "sentiment", true),
                       new Param("return[]", "language", true),
                       new Param("return[]", "published_at", true),
                       new Param("return[]", "links", true));
                    WriteTableInternal(
                        "https://api.newsapi.aylien.com/api/v1/coverages" + qs4, inputs.News, inputs, r, "//DATA/coverages", SELS.News);
                    break;

                case "TimeSeries":
                    var qs5 = Param.Get(
                        new Param("text", inputs.newsText, true),
                        new Param("published_at.start", $"NOW-{inputs.newsTimeBack}{inputs.newsTimeBackUnits}S/{inputs.newsTimeBackUnits}", true),
                        new Param("published_at.end", "NOW/" + inputs.newsTimeBackUnits, true),
                        new Param("period", "+1" + inputs.newsTimeBackUnits, true), //granularity
                        new Param("language[]", inputs.newsLanguage, true),
                        new Param("author.name", inputs.newsAuthorName, true));

                    WriteTableInternal(
                        "https://api.newsapi.aylien.com/api/v1/time_series" + qs5, inputs.News, inputs, r, "//DATA/time_series", SELS.NewsTimeSeries);
                    break;

                case "Trends":
                    // Trends requires a field from the fixed list, with language and author as
                    // optional filters.
                    var qs6 = Param.Get(
                        new Param("field", inputs.newsField, true),
                        new Param("language[]", inputs.newsLanguage, true),
                        new Param("author.name", inputs.newsAuthorName, true));
                    WriteTableInternal(
                        "https://api.newsapi.aylien.com/api/v1/trends" + qs6, inputs.News, inputs, r, "//DATA/trends", SELS.NewsTrends);
                    break;

                default:
                    // Reached for any table name not registered in PopulateTableSet.
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }



        /// <summary>
        /// The key embeds a hash of the app id, so requests using the same app id share one
        /// throttler and its spacing.
        /// </summary>
        private ICallThrottler GetCallThrottler(Inputs i)
        {
            var throttleKey = "throttler-" + i.newsAppId.Sha1HashNotSecure();
            return GetCallThrottler(throttleKey, msBetweenReqs);
        }

        /// <summary>
        /// Writes a one-row table holding either true with NA, or false with the exception message;
        /// a failed call is reported as a row rather than thrown.
        /// </summary>
        private void WriteAuthCheckTable(string url, State state, Inputs i, RequestPackage r)
        {
            using (var dt = new DataTable())
            {
                dt.Columns.Add("authenticated");
                dt.Columns.Add("error_message");

                try
                {
                    GetCallThrottler(i).Wait();

                    DateTime start = DateTime.Now;
                    _httpHelper.MakeRequest(eHTTPMethod.GET, url, null, state, null);
                    // Tracking happens only after the request returns, so a call that throws is
                    // not tracked.
                    TrackAPICall(start, TrackingInfo.Table(r.TableName));

                    dt.Rows.Add(new object[] { "true", "NA" });
                }
                catch (Exception e)
                {
                    // Any exception, including one from the throttler, is turned into a false row
                    // carrying its message.
                    dt.Rows.Add(new object[] { "false", e.Message });
                }
                r.WriteSingle(dt);
            }
        }

        /// <summary>
        /// Performs one throttled GET, wraps the JSON reply in a DATA root, selects nodes with the
        /// given XPath and writes them as a single table through the selectors.
        /// </summary>
        private void WriteTableInternal(string startUrl, State state, Inputs i, RequestPackage r, string nodeSelector, List<Selector> selectors)
        {
            GetCallThrottler(i).Wait();

            DateTime start = DateTime.Now;
            string result = _httpHelper.Get(startUrl, state);
            TrackAPICall(start, TrackingInfo.Table(r.TableName));

            // The root name DATA is what the //DATA/... selectors passed by onRequestTable rely
            // on.
            var axdoc = DataHelper.ConvertJsonToXml(result, null, "DATA");
            var nodes = axdoc.SafeSelectNodes(nodeSelector);

            using (var dt = DataHelper.ConvertToDataTable(nodes, selectors))
            {
                r.WriteSingle(dt);
            }
        }
        
        /// <summary>
        /// Pages through a cursor-based endpoint, starting from the "*" cursor and appending each
        /// page's rows, until maxResults rows are written, the reply has no next cursor, the cursor
        /// repeats, the request is cancelled, or preview ends it after the first page.
        /// </summary>
        private void WriteLoopedTableInternal(string url, List<Param> parameters, State state, Inputs i, RequestPackage r, string nodeSelector, List<Selector> selectors, int maxResults, bool isPreview)
        {
            string nextCursor = "*";
            Param cursorParam = new Param("cursor", nextCursor, true);
            // The caller's parameter list is modified here: the cursor parameter is added to it
            // and later swapped out.
            parameters.Add(cursorParam);
            var start = Param.Get(parameters.ToArray());
            string urlToLoad = url + start;

            int numberOfRows = 0;
            int pageNumber = 0;

            // The loop runs only while a URL remains and fewer than maxResults rows have been
            // written.
            while (urlToLoad != null && numberOfRows < maxResults)
            {
                pageNumber++;
                GetCallThrottler(i).Wait();

                DateTime callstart = DateTime.Now;
                string result = _httpHelper.Get(urlToLoad, state);
                TrackAPICall(callstart, TrackingInfo.TableAndPage(r.TableName, pageNumber));

                // Checked right after the call so that a cancellation skips parsing and writing
                // the page just fetched.
                if (r.Progress.Cancelled) break;
                
                XmlDocument axdoc = DataHelper.ConvertJsonToXml(result, null, "DATA");
                var nodes = axdoc.SafeSelectNodes(nodeSelector);

                // Trims the last page to what is still allowed; with maxResults 250 and pages of
                // 100, three pages yield 100, 100 and then min(100, 50) = 50 rows, after which the
                // loop condition stops.
                var amountToDisplay = Math.Min(nodes.Count, maxResults - numberOfRows);

                var newNodes = new List<XmlNode>();
                for (int index = 0; index < amountToDisplay; index++)
                {
                    newNodes.Add(nodes[index]);
                }
                numberOfRows += newNodes.Count;

                // Progress is reported against maxResults rather than against the number of rows
                // the API has available.
                r.Progress.Set(maxResults, numberOfRows, $"Retrieving page {pageNumber} of results ({numberOfRows} of {maxResults})");
                // A cancellation seen here stops the loop before this page's rows are written.
                if (r.Progress.Cancelled) break;

                using (var dt = DataHelper.ConvertToDataTable(newNodes, selectors))
                {
                    // Write rather than WriteSingle, so each page adds to the same output.
                    r.Write(dt);
                }

                var nextPage = axdoc.SelectSingleNode("//DATA/next_page_cursor");
                // Preview reads only the first page; a missing or empty next_page_cursor also ends
                // paging.
                if (isPreview || string.IsNullOrEmpty(nextPage?.InnerText))
                {
                    urlToLoad = null;
                    break;
                }

                var newCursor = nextPage.InnerText;
                // A cursor equal to the previous one ends the loop, so a reply that does not
                // advance cannot cause the same page to be requested endlessly.
                if (newCursor == nextCursor)
                {
                    urlToLoad = null;
                    break;
                }

                nextCursor = newCursor;
                // Removes the previous cursor Param instance and adds a new one, so the rebuilt
                // query carries exactly one cursor value.
                parameters.Remove(cursorParam);
                cursorParam = new Param("cursor", nextCursor, true);
                parameters.Add(cursorParam);

                start = Param.Get(parameters.ToArray());
                urlToLoad = url + start;
            }
        }

        /// <summary>
        /// For the date columns, the value's first 10 characters hold the YYYY-MM-DD part and the 8
        /// characters from position 12 hold hh:mm:ss, skipping the separator at position 11; these
        /// give timestamp, date and time fields, and null means no extra fields.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            if (DATE_COLS.Contains(columnName))
            {
                return new[]
                {
                    GetAdditionalFieldsHelper.Timestamp("left(" + columnName + ", 10) & ' ' & mid(" + columnName + ", 12, 8)", "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date("left(" + columnName + ", 10)", "YYYY-MM-DD", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time("mid(" + columnName + ", 12, 8)", "hh:mm:ss", qualifier, columnName)
                };
            }
            return null;
        }

        public override IRequiredPermissions GetRequiredPermissions()
        {
            // One wildcard entry covering all the endpoints under api/v1 that this class calls.
            return new SimpleRequiredPermissionsList("https://api.newsapi.aylien.com/api/v1/*");
        }

        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
            return base.GetAPIChangeLog();
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single(@"API Documentation", @"https://newsapi.aylien.com/docs/introduction");
        }

        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single(@"API Status", @"https://status.aylien.com/");
        }

        public override string GetRSSFeedForAPI()
        {
            return @"http://blog.aylien.com/feed/";
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single(@"TERMS AND CONDITIONS - AYLIEN News API", @"https://newsapi.aylien.com/tos");
        }

        public override ePriceBand GetPriceBand()
        {
            // Reports a per-source price band.
            return ePriceBand.PER_SOURCE;
        }
    }
}
