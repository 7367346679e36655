/*
 * Exposes a news search API as a set of named tables that a host application can query.
 * PopulateTableSet defines the shared parameters and the tables that use them, and subscribes a
 * header hook to the HTTP helper. Each request then runs through onRequestTable, which copies
 * validated parameter values into a per-request Inputs object and builds that table's query. It
 * hands the query to one of three writers: an auth check, a single-call writer, or a cursor-paged
 * writer used by Search. Every writer waits on a throttler keyed by the app id before calling, and
 * passes a State so the hook can add the credential headers.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;

namespace AYLIEN_NewsConnectorV2
{
    /// <summary>
    /// Connector whose field definitions are shared across requests, while per-request data travels
    /// in Inputs and State objects rather than in fields.
    /// </summary>
    public class AYLIEN_NewsConnectorV2 : APIConnectorBase
    {
        #region Constants

        //Different parts of the API seem to have different page size limits. At time of writing 100 is the max for history.
        private const int NewsPageSize = 100;

        /// <summary>
        /// Minimum spacing in milliseconds between calls sharing one throttler key, so roughly
        /// three calls per second per app id.
        /// </summary>
        readonly int _msBetweenReqs = 333; //Module level for convenience of access.
        #endregion

        #region Connection parameters

        /// <summary>
        /// Credential parameters marked as connection params; their values end up in State and are
        /// sent as request headers, not as query parameters.
        /// </summary>
        private ParameterSimple pNewsAppId;
        private ParameterSimple pNewsAppKey;

        /// <summary>
        /// Filter and option parameters shared between tables; each table definition picks which of
        /// them it accepts as required or optional.
        /// </summary>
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

        /// <summary>
        /// Assigned in PopulateTableSet and used by every writer; requests rely on the
        /// onConfigureRequest handler attached there for authentication.
        /// </summary>
        private IHttpHelper _httpHelper;

        #region Properties

        /// <summary>
        /// Help link resolved from a help id by the base class helper.
        /// </summary>
        public override string HelpUrl => ConvertHelpIdToURL("helpid:AylienNews_connectorv2");

        public override string Name => "Garvovex AYLIEN News Connector V2";

        #endregion

        #region Table defintions

        /// <summary>
        /// Runs table set setup: obtains the HTTP helper, wires the header hook, creates every
        /// parameter object, then registers seven tables with their required and optional
        /// parameters. Parameter fields must be assigned here before onRequestTable reads their
        /// CurrentValue.
        /// </summary>
        protected override void PopulateTableSet ( TableSet ts )
        {
            //Used to make calls
            _httpHelper = HostServices.GetHttpHelper ();
            // The handler adds the credential headers to every request made through this helper,
            // so the writers never set headers themselves.
            _httpHelper.ConfigureRequest += onConfigureRequest;

            #region Defintions of the parameters

            // App id is encrypted like the key; it is also hashed to form the throttler key in
            // GetCallThrottler.
            pNewsAppId = new ParameterSimple ( "appId" )
            {
                Label = "API app id" ,
                ParameterMode = eInputParameterMode.REQUIRED ,
                Encrypted = true ,
                Type = eInputParameterType.STRING ,
                Notes = "Please enter your AYLIEN News API app ID. NOTE that legacy app IDs created for the legacy API may not work with this version of the connector. If you signed up as an AYLIEN user prior to October 29th 2019 then you have a legacy app ID and you may need to use V1 of this connector (until AYLIEN migrate your app ID)." ,
                IsConnectionParam = true
            };
            pNewsAppKey = new ParameterSimple ( "appKey" )
            {
                Label = "API app key" ,
                ParameterMode = eInputParameterMode.REQUIRED ,
                Encrypted = true ,
                Type = eInputParameterType.STRING ,
                UiType = eParameterExUIType.PASSWORD_MASKED_INPUT ,
                Notes = "Please enter your AYLIEN News API app key." ,
                IsConnectionParam = true
            };

            pNewsText = new ParameterSimple ( "text" )
            {
                Label = "Text keyword" ,
                ParameterMode = eInputParameterMode.OPTIONAL ,
                Type = eInputParameterType.STRING ,
                Notes = "Find stories whose title or body contains a specific keyword. Note this supports boolean operators (e.g. startup AND (raise OR raised OR raising OR raises))."
            };
            pNewsPublishedAfter = new ParameterSimple ( "publishedAfter" )
            {
                Label = "Published after" ,
                ParameterMode = eInputParameterMode.OPTIONAL ,
                Type = eInputParameterType.DATE ,
                Notes = "Find stories whose 'published at' is greater than the specified value." ,
            };
            pNewsPublishedBefore = new ParameterSimple ( "publishedBefore" )
            {
                Label = "Published before" ,
                ParameterMode = eInputParameterMode.OPTIONAL ,
                Type = eInputParameterType.DATE ,
                Notes = "Find stories whose 'published at' is less than the specified value." ,
            };
            // Ties the "before" date to the "after" date through the framework's start-date rule,
            // so the two are checked as a pair.
            pNewsPublishedBefore.AddValidationRule ( new ValidateStartDate ( pNewsPublishedAfter ) );

            pNewsLanguage = new ParameterSimple ( "language" )
            {
                Label = "Language" ,
                ParameterMode = eInputParameterMode.OPTIONAL ,
                Type = eInputParameterType.STRING ,
                UiType = eParameterExUIType.DROP_DOWN_ALLOW_OTHERS ,
                Notes = "Find stories whose language is the specified value."
            };
            // Restricts language to the listed codes; "any" is mapped to an empty value later in
            // onRequestTable.
            pNewsLanguage.SetPossibleValues ( new[] { "any" , "en" , "de" , "fr" , "it" , "es" , "pt" , "ru" , "nl" , "ar" , "tr" , "zh-tw" , "zh-cn" , "sv" , "da" } ).SetValidateAgainstPossibleVals ();

            pNewsAuthorName = new ParameterSimple ( "authorName" )
            {
                Label = "Author Name" ,
                ParameterMode = eInputParameterMode.OPTIONAL ,
                Type = eInputParameterType.STRING ,
                Notes = "Find stories whose author full name contains the specified value."
            };
            pNewsStoryId = new ParameterSimple ( "storyId" )
            {
                Label = "Story Id" ,
                ParameterMode = eInputParameterMode.OPTIONAL ,
                Type = eInputParameterType.STRING ,
                Notes = "Single news story id"
            };
            // Story ids are limited to 50 characters and must pass the numeric rule, so
            // non-numeric ids are rejected before any call.
            pNewsStoryId.AddValidationRule( new LengthValidationRule( 50 ) );
            pNewsStoryId.AddValidationRule( new NumericValidationRule() );

            // Integer count combined with the units parameter to build the TimeSeries range;
            // defaults to 7 with a minimum of 1.
            pNewsTimeBack = new ParameterSimple ( "timeBack" )
            {
                Label = "Time to go back" ,
                ParameterMode = eInputParameterMode.OPTIONAL ,
                Type = eInputParameterType.INTEGER ,
                DefaultValue = "7" ,
                Minimum = 1 ,
                Notes = "How far back in time to go e.g. 7 DAYS."
            };
            pNewsTimeBackUnits = new ParameterSimple ( "timeBackUnits" )
            {
                Label = "Units for time to go back" ,
                ParameterMode = eInputParameterMode.OPTIONAL ,
                Type = eInputParameterType.STRING ,
                UiType = eParameterExUIType.DROP_DOWN_ALLOW_OTHERS ,
                Notes = "Units for time to go back e.g. HOUR, DAY etc."
            };
            // Units are checked against this list and are concatenated straight into the
            // TimeSeries range strings.
            pNewsTimeBackUnits.SetPossibleValues ( new[] { "YEAR" , "MONTH" , "DAY" , "HOUR" , "MINUTE" } ).SetValidateAgainstPossibleVals ();
            // ElementAt(1) picks the second listed value, so both the UI and the default unit
            // become MONTH.
            pNewsTimeBackUnits.InitialUIValue = pNewsTimeBackUnits.DefaultValue = pNewsTimeBackUnits.PossibleValues.ElementAt ( 1 ).Value;

            pNewsField = new ParameterSimple ( "field" )
            {
                Label = "Field" ,
                ParameterMode = eInputParameterMode.OPTIONAL ,
                Type = eInputParameterType.STRING ,
                UiType = eParameterExUIType.DROP_DOWN_ALLOW_OTHERS ,
                Notes = "Specify the trend field."
            };
            // Allowed trend field names; the chosen value is passed unchanged as the trends
            // "field" query parameter.
            pNewsField.SetPossibleValues ( new[] { "author.name" , "categories.id" , "entities.body.links.dbpedia" , "entities.body.text" , "entities.body.type" , "entities.title.links.dbpedia" , "entities.title.text" , "entities.title.type" , "hashtags" , "keywords" ,
                "sentiment.body.polarity" , "sentiment.title.polarity", "source.domain" , "source.name" } ).SetValidateAgainstPossibleVals ();
            // Caps how many Search rows the paged writer emits; default 500, allowed range 1 to
            // 10000.
            pNewsMaxResults = new ParameterSimple ( "maxResults" )
            {
                Label = "Max results" ,
                ParameterMode = eInputParameterMode.OPTIONAL ,
                Type = eInputParameterType.INTEGER ,
                DefaultValue = "500" ,
                Minimum = 1 ,
                Maximum = 10000 ,
                Notes = $"Value should be between {1} and {10000}. If left blank defaults to {"500"}."
            };
            #endregion

            // CanAuthenticate
            ts.AddTableDefinition ( "CanAuthenticate" ).SetIsConnectionCheckTable ( "authenticated" , "true" , "error_message" ).AsRequired ( pNewsAppId , pNewsAppKey ).SetNotes (
                CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS ( GetRevokeAccessUrlList () ) );

            //Search
            ts.AddTableDefinition ("Search")
                .AsRequired ( pNewsAppId , pNewsAppKey )
                .AsOptional ( pNewsText , pNewsPublishedAfter , pNewsPublishedBefore , pNewsLanguage , pNewsAuthorName , pNewsMaxResults )
                .SetNotes ( "Allows you to search for news stories. Some parameters support boolean operators - see <a href='https://docs.aylien.com/newsapi/common-workflows/#boolean-operators' target='_blank'>here</a>." );

            //Story
            ts.AddTableDefinition ( "Story" )
                .AsRequired ( pNewsAppId , pNewsAppKey )
                .AsRequired ( pNewsStoryId )
                .SetNotes ( "Retrieves a specific story by ID." );

            //RelatedSearch
            ts.AddTableDefinition ( "RelatedSearch" )
                .AsRequired ( pNewsAppId , pNewsAppKey )
                .AsRequired ( pNewsStoryId )
                .AsOptional ( pNewsPublishedAfter , pNewsPublishedBefore , pNewsLanguage , pNewsAuthorName )
                .SetNotes( "Retrieves stories related to a specific story ID." );

            //Coverage
            ts.AddTableDefinition ( "Coverage" )
                .AsRequired ( pNewsAppId , pNewsAppKey )
                .AsRequired ( pNewsStoryId )
                .SetNotes ( "Retrieves coverages for a story."  );

            //Time series
            ts.AddTableDefinition ( "TimeSeries" )
                .AsRequired ( pNewsAppId , pNewsAppKey )
                .AsOptional ( pNewsText )
                .AsOptional ( pNewsTimeBack , pNewsTimeBackUnits , pNewsLanguage , pNewsAuthorName )
                .SetNotes ( "Retrieves time series. Some parameters support boolean operators - see <a href='https://docs.aylien.com/newsapi/common-workflows/#boolean-operators' target='_blank'>here</a>." );
            
            //Trends
            ts.AddTableDefinition ( "Trends" )
                .AsRequired ( pNewsAppId , pNewsAppKey )
                .AsRequired ( pNewsField )
                .AsOptional ( pNewsLanguage , pNewsAuthorName )
                .SetNotes("Used for finding trends.");

        }

        #region http helper configuration

        /// <summary>
        /// Configures the headers for each request using details configured in class
        /// </summary>
        /// <param name="sender">not used</param>
        /// <param name="e">details of the request about to be made</param>
        private void onConfigureRequest ( object sender , HttpHelperBeforeRequestEventArgs e )
        {
            // Relies on every call through the helper passing a State; the writers always pass
            // i.News for this reason.
            var state = e.State as State;
            // add in Auth header before Requests
            e.WebRequest.Headers.Add("X-AYLIEN-NewsAPI-Application-ID" , state.AppId);
            // Both id and key go out as headers on each request rather than in the query string.
            e.WebRequest.Headers.Add("X-AYLIEN-NewsAPI-Application-Key" , state.AppKey);

            //Allways want JSON
            e.WebRequest.Accept = "application/json";
        }

        #endregion
        #endregion
        #region Inputs (localised)
        /// <summary>
        /// Per-request snapshot of parameter values, filled inside the thread-safe validation
        /// callback so later steps never read the shared parameter objects.
        /// </summary>
        private class Inputs
        {
            internal string newsAppId;
            internal string newsAppKey;

            /// <summary>
            /// Builds a new State from the id and key on each access; the writers receive it and
            /// forward it to the HTTP helper.
            /// </summary>
            public State News { get { return new State ( newsAppId , newsAppKey ); } }

            /// <summary>
            /// Nullable because the parameters are optional; the nullable values drive the Search
            /// cap comparison and the TimeSeries string interpolation.
            /// </summary>
            internal int? newsTimeBack;
            internal int? newsMaxResults;

            internal string newsText;
            internal string newsLanguage;
            internal string newsAuthorName;
            internal string newsStoryId;
            internal string newsTimeBackUnits;
            internal string newsField;
            /// <summary>
            /// Dates are formatted with ISO8601Format when sent, and become empty strings when
            /// unset.
            /// </summary>
            internal DateTime? newsPublishedAfter;
            internal DateTime? newsPublishedBefore;
        }
        #endregion
        #region State ()
        /// <summary>
        /// Passed around during requests
        /// </summary>
        private class State
        {
            /// <summary>
            /// Read-only credentials carried with a request so the configure hook can read them
            /// from the event args.
            /// </summary>
            public string AppId { get; }
            public string AppKey { get; }

            public State ( string appId , string appKey )
            {
                AppId = appId;
                AppKey = appKey;
            }
        }
        #endregion

        #region onRequestTable
        /// <summary>
        /// Dispatches on the table name: validates and copies parameters, normalises language, then
        /// builds the query for that table and calls the matching writer. An unknown table name
        /// throws.
        /// </summary>
        protected override void onRequestTable ( RequestPackage r )
        {
            #region Set the localised inputs

            var i = new Inputs ();

            // Validation and reading CurrentValue happen together under the table set's
            // thread-safe method, so values read here belong to this request only.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe ( r , delegate
            {
                i.newsAppId = pNewsAppId.CurrentValue;
                i.newsAppKey = pNewsAppKey.CurrentValue;
                i.newsText = pNewsText.CurrentValue;
                i.newsPublishedAfter = pNewsPublishedAfter.CurrentValueAsDate ();
                i.newsPublishedBefore = pNewsPublishedBefore.CurrentValueAsDate ();
                i.newsLanguage = pNewsLanguage.CurrentValue;
                i.newsAuthorName = pNewsAuthorName.CurrentValue;
                i.newsStoryId = pNewsStoryId.CurrentValue;
                i.newsTimeBack = pNewsTimeBack.CurrentValueAsInt ();
                i.newsTimeBackUnits = pNewsTimeBackUnits.CurrentValue;
                i.newsField = pNewsField.CurrentValue;
                i.newsMaxResults = pNewsMaxResults.CurrentValueAsInt ();
            } );

            // Turns the "any" choice into an empty value, the same as leaving language blank.
            if(i.newsLanguage == "any")
            {
                i.newsLanguage = "";
            }
            #endregion

            // Table names are constant strings, so a switch can be used; each case must match a
            // name registered in PopulateTableSet.
            switch ( r.TableName ) //Constant comparisons so can be switched
            {
                #region CanAuthenticate
                case "CanAuthenticate":
                    {
                        // A minimal search, one result per page, is enough to prove the
                        // credentials work without fetching much data.
                        var url = $"https://api.aylien.com/news/stories?text={Helpers.Web.UrlEncode("test authentication")}&per_page=1";
                        // The auth check catches its own exceptions and reports them as a row
                        // rather than throwing.
                        WriteAuthCheckTable ( url , i.News , i , r );
                        break;
                    }
                #endregion
                #region Search
                case "Search":
                    {
                        // Preview mode only applies when the host reports a preview request and
                        // the integrated environment; elsewhere per_page stays at the full page
                        // size.
                        var isPreview = false;
                        var previewLimit = NewsPageSize;
                        if ( r.Environment == eEnvironment.ENV_PREVIEW && HostServices.Environment.IsRunningIntegratedInSense )
                        {
                            isPreview = true;
                            previewLimit = CONSTS.SENSE_PREVIEW_ROW_LIMIT;
                        }
                        // on large previews limit could just return in first request.
                        if ( i.newsMaxResults < NewsPageSize)
                        {
                            previewLimit = i.newsMaxResults.Value;
                        }

                        // Kept as a List rather than a built string because the paged writer
                        // appends and swaps a cursor parameter on each page.
                        var parameters = new List< Param > {
                            new Param ( "text" , i.newsText , true),
                            new Param ( "published_at.start" , i.newsPublishedAfter?.EXT_ToStringInvariant(ISO8601Format) ?? "" , true ),
                            new Param ( "published_at.end" , i.newsPublishedBefore?.EXT_ToStringInvariant(ISO8601Format) ?? "" , true ),
                            new Param ( "language[]" , i.newsLanguage , true ),
                            new Param ( "author.name" , i.newsAuthorName , true ),
                            new Param ( "per_page" , previewLimit ),
                            new Param ( "return[]" , "id" , true ),
                            new Param ( "return[]" , "title" , true),
                            new Param ( "return[]" , "source" , true ),
                            new Param ( "return[]" , "author" , true ),
                            new Param ( "return[]" , "keywords" , true ),
                            new Param ( "return[]" , "hashtags" , true ),
                            new Param ( "return[]" , "characters_count" , true ),
                            new Param ( "return[]" , "words_count" , true ),
                            new Param ( "return[]" , "sentences_count" , true ),
                            new Param ( "return[]" , "paragraphs_count" , true ),
                            new Param ( "return[]" , "social_shares_count" , true ),
                            new Param ( "return[]" , "sentiment" , true ),
                            new Param ( "return[]" , "language" , true),
                            new Param ( "return[]" , "published_at" , true),
                            new Param ( "return[]" , "links" , true),
                        };
                        // Cursor-paged writer: stops at the cap, when the cursor runs out, or
                        // after the first page when in preview.
                        WriteLoopedTableInternal ( "https://api.aylien.com/news/stories" ,  parameters , i.News , i , r , "//DATA/stories" , SELS.News , i.newsMaxResults.GetValueOrDefault(), isPreview );
                        break;
                    }
                #endregion

                #region Story
                // Fetches a story by id through the stories endpoint, returning body text that
                // Search does not request.
                case "Story":
                    // should only be one
                    var parameters2 = Param.Get ( new[] {
                            new Param ( "id[]" , i.newsStoryId, true ),
                            new Param ( "return[]" , "id" , true ),
                            new Param ( "return[]" , "title" , true),
                            new Param ( "return[]" , "body" , true),
                            new Param ( "return[]" , "author" , true ),
                            new Param ( "return[]" , "language" , true),
                            new Param ( "return[]" , "published_at" , true),
                            new Param ( "return[]" , "links" , true),
                        } );
                    // Single call, no paging; rows come from the stories array under the DATA
                    // root.
                    WriteTableInternal ( "https://api.aylien.com/news/stories" + parameters2 , i.News , i , r , "//DATA/stories" , SELS.NewsStory );
                    break;
                #endregion
                #region RelatedSearch
                case "RelatedSearch":

                    // Related stories use the story id plus the same date, language and author
                    // filters as Search, with one full page and no cursor.
                    var parameters4 = Param.Get ( new[] {
                            new Param ( "story_id" , i.newsStoryId , true),
                            new Param ( "published_at.start" , i.newsPublishedAfter?.EXT_ToStringInvariant(ISO8601Format) ?? "" , true ),
                            new Param ( "published_at.end" , i.newsPublishedBefore?.EXT_ToStringInvariant(ISO8601Format) ?? "" , true ),
                            new Param ( "language[]" , i.newsLanguage , true ),
                            new Param ( "author.name" , i.newsAuthorName , true ),
                            new Param ( "per_page" , NewsPageSize ),
                            new Param ( "return[]" , "id" , true ),
                            new Param ( "return[]" , "title" , true),
                            new Param ( "return[]" , "source" , true ),
                            new Param ( "return[]" , "author" , true ),
                            new Param ( "return[]" , "keywords" , true ),
                            new Param ( "return[]" , "hashtags" , true ),
                            new Param ( "return[]" , "characters_count" , true ),
                            new Param ( "return[]" , "words_count" , true ),
                            new Param ( "return[]" , "sentences_count" , true ),
                            new Param ( "return[]" , "paragraphs_count" , true ),
                            new Param ( "return[]" , "social_shares_count" , true ),
                            new Param ( "return[]" , "sentiment" , true ),
                            new Param ( "return[]" , "language" , true),
                            new Param ( "return[]" , "published_at" , true),
                            new Param ( "return[]" , "links" , true),
                        } );
                    // Only the first page of related stories is written, since this path makes one
                    // call.
                    WriteTableInternal ( "https://api.aylien.com/news/related_stories" + parameters4 , i.News , i , r , "//DATA/related_stories" , SELS.News );
                    break;
                #endregion
                #region Coverages
                case "Coverage":
                    // Coverage uses the story id alone, with the same returned fields as Search
                    // and a single page.
                    var parameters3 = Param.Get ( new[] {
                            new Param ( "story_id" , i.newsStoryId, true ),
                            new Param ( "per_page" , NewsPageSize ),
                            new Param ( "return[]" , "id" , true ),
                            new Param ( "return[]" , "title" , true),
                            new Param ( "return[]" , "source" , true ),
                            new Param ( "return[]" , "author" , true ),
                            new Param ( "return[]" , "keywords" , true ),
                            new Param ( "return[]" , "hashtags" , true ),
                            new Param ( "return[]" , "characters_count" , true ),
                            new Param ( "return[]" , "words_count" , true ),
                            new Param ( "return[]" , "sentences_count" , true ),
                            new Param ( "return[]" , "paragraphs_count" , true ),
                            new Param ( "return[]" , "social_shares_count" , true ),
                            new Param ( "return[]" , "sentiment" , true ),
                            new Param ( "return[]" , "language" , true),
                            new Param ( "return[]" , "published_at" , true),
                            new Param ( "return[]" , "links" , true),
                        } );
                    WriteTableInternal ( "https://api.aylien.com/news/coverages" + parameters3 , i.News , i , r , "//DATA/coverages" , SELS.News );
                    break;
                #endregion
                #region Time series
                case "TimeSeries":
                    // Builds relative ranges from the time-back values. For example, 7 and DAY
                    // give start NOW-7DAYS/DAY, end NOW/DAY and period +1DAY. An S is appended to
                    // the unit for the start offset only.
                    var parameters5 = Param.Get ( new[] {
                            new Param ( "text" , i.newsText , true),
                            new Param ( "published_at.start" , $"NOW-{i.newsTimeBack}{i.newsTimeBackUnits}S/{i.newsTimeBackUnits}" , true ),
                            new Param ( "published_at.end" , "NOW/" + i.newsTimeBackUnits , true ),
                            new Param ( "period" , "+1" + i.newsTimeBackUnits , true ),
                            new Param ( "language[]" , i.newsLanguage , true ),
                            new Param ( "author.name" , i.newsAuthorName , true )
                        } );
                    // Rows are taken from the time_series array of the response.
                    WriteTableInternal ( "https://api.aylien.com/news/time_series" + parameters5 , i.News , i , r , "//DATA/time_series" , SELS.NewsTimeSeries );
                    break;
                #endregion
                #region Trends
                case "Trends":
                    // Trends take the required field plus optional language and author filters.
                    var parameters6 = Param.Get ( new[] {
                            new Param("field" , i.newsField, true ),
                            new Param ( "language[]" , i.newsLanguage , true ),
                            new Param ( "author.name" , i.newsAuthorName , true )
                        } );
                    WriteTableInternal ( "https://api.aylien.com/news/trends" + parameters6 , i.News , i , r , "//DATA/trends" , SELS.NewsTrends );
                    break;
                #endregion

                // Reached only for a table name not handled above.
                default: throw new APIConnectorUnsupportedTableException ( this , r.TableName );
            }
        }
        #endregion

        #region Throttler and call details tracking
        /// <summary>
        /// Calls with the same app id share one throttler because the key is derived from that id.
        /// The id is hashed with SHA1, which stays available in FIPS mode, to get a short
        /// fixed-length key.
        /// </summary>
        private ICallThrottler GetCallThrottler ( Inputs i)
        {
            //Make unique key for connection - can be rather long so hash it to make a shorted unique key again
            //Note MUST use SHA1 here as MD5 disabled in FIPS mode
            var throttlerKey = "throttler-" + Helpers.Util.Sha1HashNotSecure ( i.newsAppId );

            // Gets the throttler for this key from the base class, spaced by _msBetweenReqs.
            return GetCallThrottler ( throttlerKey , _msBetweenReqs );
        }
        #endregion

        #region Table writers

        /// <summary>
        /// Makes a call to the given url.
        /// Returns AuthenticationSuccess=true/false and other useful information to help debug
        /// </summary>
        /// <param name="url">Url to call</param>
        /// <param name="state">state - contains auth info for the HttpHelper</param>
        private void WriteAuthCheckTable ( string url , State state , Inputs i , RequestPackage r )
        {
            // Two string columns, matching the names given to SetIsConnectionCheckTable for this
            // table.
            using ( var dt = new DataTable () )
            {
                dt.Columns.Add ( "authenticated" );
                dt.Columns.Add ( "error_message" );

                try
                {
                    // Throttling happens inside the try, so a throttler failure is also reported
                    // as a false row.
                    GetCallThrottler ( i ).Wait ();

                    var s = DateTime.Now;

                    // The response body is ignored; only whether the request throws decides the
                    // result.
                    _httpHelper.MakeRequest ( eHTTPMethod.GET , url , null , state );

                    // Call tracking is recorded only when the request returns without an
                    // exception.
                    TrackAPICall ( s , TrackingInfo.Table ( r.TableName ) );

                    // Success writes the lowercase text "true" and "NA" as the message.
                    dt.Rows.Add ( new [] { true.ToString ().ToLower () , "NA" } );
                }
                catch ( Exception ex )
                {
                    // Prefers the parsed HTTP error summary when one can be found in the
                    // exception; otherwise it falls back to the exception message.
                    var webExceptionDetails = WebExceptionDetails.FindAndParseWebException ( ex );

                    dt.Rows.Add ( new [] { false.ToString ().ToLower () , webExceptionDetails == null ? ex.Message : webExceptionDetails.GetAsSummaryString () } );
                }

                // Exactly one row is written, whether the check passed or failed.
                r.WriteSingle ( dt );
            }
        }

        /// <summary>
        /// Makes a call to the given url and writes the selected nodes as a single table.
        /// </summary>
        /// <param name="startUrl">Url to call</param>
        /// <param name="state">state - contains auth info for the HttpHelper</param>
        private void WriteTableInternal ( string startUrl , State state , Inputs i , RequestPackage r , string nodeSelector , List<Selector> selectors )
        {
            // Waits for the app id's throttler before the single call, so this writer shares
            // pacing with the paged writer.
            GetCallThrottler ( i ).Wait ();
                    
            var start = DateTime.Now;

            // Returns the raw JSON body; authentication headers come from the configure hook using
            // state.
            var myJson = _httpHelper.Get ( startUrl , state );
            TrackAPICall ( start , TrackingInfo.Table ( r.TableName ) );
            

            // Wraps the converted JSON under a DATA root, which is why every node selector starts
            // with //DATA.
            var myXML = DataHelper.ConvertJsonToXml ( myJson , null , "DATA" );
            var entityList = myXML.SafeSelectNodes ( nodeSelector );

            // Selectors map each selected node to columns; WriteSingle emits the whole result in
            // one write.
            using ( var dt = DataHelper.ConvertToDataTable ( entityList , selectors ) )
            {
                r.WriteSingle(dt );
            }
        }

        /// <summary>
        /// Pages through results with a cursor, writing each page as it arrives. The cursor starts
        /// at "*". Each page is trimmed so the total never exceeds maxResults. Paging stops on
        /// cancellation, preview, an empty or repeated cursor, or a cursor of "*".
        /// </summary>
        private void WriteLoopedTableInternal ( string url, List<Param> parameters, State state, Inputs i, RequestPackage r, string nodeSelector, List<Selector> selectors, int maxResults, bool isPreview )
        {
            var nextCursor = "*";
            // The first request sends the starting cursor "*"; param keeps a reference so it can
            // be replaced per page.
            var param = new Param("cursor", nextCursor, true);
            parameters.Add( param );
            var startUrl = url + Param.Get ( parameters.ToArray() );

            var currentRowsTotal = 0;

            var callsNumber = 0;
            // All results will be finished at somepoint since the cursor will stop returning.
            while ( startUrl != null && currentRowsTotal < maxResults )
            {
                callsNumber++;
                GetCallThrottler ( i ).Wait ();

                var start = DateTime.Now;
                var myJson = _httpHelper.Get(startUrl, state);
                // Tracking records the page number, so each call in one request is counted
                // separately.
                TrackAPICall ( start , TrackingInfo.TableAndPage ( r.TableName , callsNumber ) );
                // Checks cancellation right after the call, before any rows are converted or
                // written.
                if ( r.Progress.Cancelled)
                {
                    break;
                }
                var myXML = DataHelper.ConvertJsonToXml ( myJson , null , "DATA" );
                var entityList = myXML.SafeSelectNodes ( nodeSelector);
                // Takes only what is left under the cap. With max 250 and 100 per page, the pages
                // add 100, 100, then min(100, 50) = 50, and the loop stops at 250.
                var countToAdd = Math.Min ( entityList.Count , maxResults - currentRowsTotal );

                // Copies the first countToAdd nodes so the converter sees only the trimmed rows.
                var chunkedList = new List<XmlNode> ();
                for(var ilocal= 0; ilocal<countToAdd;ilocal++)
                {
                    chunkedList.Add ( entityList[ilocal] );
                }

                currentRowsTotal += chunkedList.Count;

                // Progress reports rows so far against the cap, with the page number in the
                // message.
                r.Progress.Set ( maxResults , currentRowsTotal , $"Retrieving page {callsNumber} of results ({currentRowsTotal} of {maxResults})" );
                if ( r.Progress.Cancelled )
                {
                    break;
                }

                // Uses Write rather than WriteSingle, so each page is appended as a chunk of one
                // table.
                using ( var dt = DataHelper.ConvertToDataTable ( chunkedList , selectors ) )
                {
                    r.Write ( dt );
                }

                // The next cursor is read from the same converted XML; a missing node counts as no
                // more pages.
                var cursorNode = myXML.SelectSingleNode("//DATA/next_page_cursor");
                // Catch cases on preview and when there are no more cursors to return.
                if ( isPreview || string.IsNullOrEmpty( cursorNode?.InnerText) )
                {
                    startUrl = null;
                    continue;
                }

                var nextHashVal = cursorNode.InnerText;
                // A cursor equal to the one just sent would fetch the same page again, so paging
                // stops.
                if (nextHashVal == nextCursor )
                {
                    startUrl = null;
                    continue;
                }
                // A returned "*" would restart from the first page, so it also ends paging.
                if(nextHashVal=="*")
                {
                    startUrl = null;
                    continue;
                }
                nextCursor = nextHashVal;

                // Removes the previous cursor entry so only the newest cursor is sent with the
                // next request.
                parameters.Remove(param);

                param = new Param("cursor", nextCursor, true);
                parameters.Add ( param );

                // Rebuilds the full query string from the updated list for the next iteration.
                startUrl = url + Param.Get ( parameters.ToArray() );

                    
                

            }

            
        }
        #endregion
        #region Additional Fields

        //Timestamps shown in docs as Unix, but API does not return these - they are in ISO-8601 as YYYY-MM-DDTHH:MM:SS.000Z
        private static readonly string ISO8601Format = APIConnectorInterfaces.CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET;
        /// <summary>
        /// Columns treated as ISO-8601 text timestamps, for which extra date and time fields are
        /// produced.
        /// </summary>
        private static readonly IList<string> DATE_COLS = new List<string> { "publishedAt" , "facebook_fetched_at" , "google_plus_fetched_at" , "linkedin_fetched_at" , "reddit_fetched_at" };

        /// <summary>
        /// For a listed date column, returns three field expressions; for any other column it
        /// returns null. For text shaped YYYY-MM-DDTHH:MM:SS.000Z, left(col,10) gives YYYY-MM-DD,
        /// mid(col,12,8) gives HH:MM:SS, and the timestamp joins them with a space.
        /// </summary>
        public override string [] GetAdditionalFields ( string tableName , string columnName , string qualifier )
        {
            if ( !DATE_COLS.Contains ( columnName ) )
            {
                return null;
            }
            else
            {
                return new [] {
                    GetAdditionalFieldsHelper.Timestamp ( "left(" + columnName + ", 10) & ' ' & mid(" + columnName + ", 12, 8)" , "YYYY-MM-DD hh:mm:ss" , qualifier , columnName ) ,
                    GetAdditionalFieldsHelper.Date ( "left(" + columnName + ", 10)" , "YYYY-MM-DD" , qualifier , columnName ) ,
                    GetAdditionalFieldsHelper.Time ( "mid(" + columnName + ", 12, 8)" , "hh:mm:ss" , qualifier , columnName )
                };
            }
        }
        #endregion

        #region GetRequiredPermissions
        public override IRequiredPermissions GetRequiredPermissions ()
        {
            // Declares one wildcard permission covering every news endpoint the tables call.
            var returnValue = new SimpleRequiredPermissionsList ( new [] { "https://api.aylien.com/news/*" } );

            return returnValue;
        }
        #endregion

        #region Useful urls
        public override IEnumerable<UsefulLink> GetAPIDocs ()
        {
            // Links exposed to the host for documentation, status, news feed and terms; none of
            // them affect requests.
            return UsefulLink.Single ( "API Documentation" , "https://docs.aylien.com/newsapi" );
        }

        public override IEnumerable<UsefulLink> GetAPIStatusPage ()
        {
            return UsefulLink.Single ( "API Status" , "https://status.aylien.com/" );
        }

        public override string GetRSSFeedForAPI ()
        {
            return "https://aylien.com/blog/feed";
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse ()
        {
            return UsefulLink.Single ( "TERMS AND CONDITIONS" , "https://aylien.com/terms/" );
        }
        #endregion

        #region GetPriceBand
        public override ePriceBand GetPriceBand ()
        {
            // Fixed price band reported to the host.
            return ePriceBand.BAND_FOUR;
        }
        #endregion

    }
}
