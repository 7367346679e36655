/*
 * Connects the host to a remote text analysis API and exposes four tables: an authentication
 * check, sentiment results, and summaries of either supplied text or a URL. PopulateTableSet must
 * run first, because it builds the shared parameter objects and table definitions and hooks
 * onConfigureRequest onto the HTTP helper that later requests use. For each table request,
 * onRequestTable copies the parameter values into an Inputs snapshot and picks a table by name.
 * The request waits on a throttler keyed by app id, posts form data, and turns selected XML nodes
 * into rows. Credentials travel as a State object passed as request state, which the hook reads
 * back to set headers.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using AYLIEN_SentimentConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml;

namespace AYLIEN_SentimentConnector
{
    /// <summary>
    /// Parameter fields are instance members reused by every request, so per-request values must be
    /// taken from the Inputs snapshot rather than read from the parameters directly.
    /// </summary>
    public class AYLIEN_SentimentConnector : APIConnectorBase
    {
        const int MIN_MAX_SENTIMENT_CALLS_PER_MINUTE = 60;
        const int DEFAULT_MAX_SENTIMENT_CALLS_PER_MINUTE = 60;

        /// <summary>
        /// One object per input key, shared across table definitions; pSentimentText and
        /// pSentimentUrl, for example, feed both the sentiment and summary tables.
        /// </summary>
        private ParameterSimple pSentimentAppId,
            pSentimentAppKey,
            pSentimentAPICallsPerMinute,
            pSentimentText,
            pSentimentUrl,
            pSentimentMode,
            pSentimentLanguage,
            pSummarizeLanguage,
            pSentimentTitle,
            pSentimentSentencesNumber,
            pSentimentSentencesPercentage;

        /// <summary>
        /// Assigned in PopulateTableSet; onRequestTable and the writers assume that method has
        /// already run.
        /// </summary>
        APIConnectorInterfaces.HTTP_and_Authorisation.IHttpHelper _httpHelper;

        public override string APIVersion => "v1";

        public override string HelpUrl => ConvertHelpIdToURL("helpid:AylienSentiment_connector");

        public override string Name => "Qlik AYLIEN Text Analysis Connector";

        protected override void PopulateTableSet(TableSet ts)
        {
            // The request hook is attached once here, so every GET and POST made through this
            // helper gets the credential headers set in onConfigureRequest.
            _httpHelper = HostServices.GetHttpHelper();
            _httpHelper.ConfigureRequest += onConfigureRequest;

            #region Table Global Inputs
            // The id and key are marked encrypted connection parameters, so they belong to the
            // connection rather than to a single table request.
            pSentimentAppId = new ParameterSimple("appId")
            {
                Label = "API app id",
                ParameterMode = eInputParameterMode.Optional,
                Encrypted = true,
                Type = eInputParameterType.QlikString,
                Notes = "Please enter your AYLIEN Sentiment API app id."
            }.SetIsConnectionParam();

            pSentimentAppKey = new ParameterSimple("appKey")
            {
                Label = "API app key",
                ParameterMode = eInputParameterMode.Optional,
                Encrypted = true,
                Type = eInputParameterType.QlikString,
                UiType = eParameterExUIType.Qlik_Credential,
                Notes = "Please enter your AYLIEN Sentiment API app key."
            }.SetIsConnectionParam();

            // A dropdown of plan-based call rates, validated as an integer; GetCallThrottler turns
            // the chosen value into a wait interval between calls.
            pSentimentAPICallsPerMinute = new ParameterSimple("apiCallsPerMinute")
            {
                Label = "Max API Calls Per Minute",
                ParameterMode = eInputParameterMode.Optional,
                DefaultValue = DEFAULT_MAX_SENTIMENT_CALLS_PER_MINUTE.ToString(),
                InitialUIValue = DEFAULT_MAX_SENTIMENT_CALLS_PER_MINUTE.ToString(),
                UiType = eParameterExUIType.Qlik_DropDown,
                Notes = $"Defaults to {DEFAULT_MAX_SENTIMENT_CALLS_PER_MINUTE}. Refer to your plan for this value."
            }.SetIsConnectionParam()
            .SetPossibleValues(new PossibleParameterValue("60", $"60 Hits per minute (Free plan)"),
                               new PossibleParameterValue("120", $"120 Hits per minute (Micro/Small/Medium plan)"),
                               new PossibleParameterValue("180", $"180 Hits per minute (Large plan)"))
             .AddValidationRule(new ParsableAsIntValidationRule(DEFAULT_MAX_SENTIMENT_CALLS_PER_MINUTE));
            #endregion

            #region Sentiment analysis inputs
            pSentimentText = new ParameterSimple("text")
            {
                Label = "Text",
                Type = eInputParameterType.QlikString,
                UiType = eParameterExUIType.Qlik_MultilineText,
                Notes = "Text to analyse."
            };

            pSentimentUrl = new ParameterSimple("url")
            {
                Label = "Url",
                Type = eInputParameterType.QlikString,
                Notes = "Article or webpage URL."
            };

            // Mode also decides which languages the language validation rule accepts.
            pSentimentMode = new ParameterSimple("mode")
            {
                Label = "Mode",
                Type = eInputParameterType.QlikString,
                UiType = eParameterExUIType.Qlik_DropDown,
                Notes = "'tweet' (for short text) or 'document' (for long text and reviews)."
            };
            pSentimentMode.SetPossibleValues("tweet", "document").SetValidateAgainstPossibleVals();
            // The first possible value, "tweet", becomes both the default and the initial UI
            // value.
            pSentimentMode.InitialUIValue = pSentimentMode.DefaultValue = pSentimentMode.PossibleValues.First().Value;

            pSentimentLanguage = new ParameterSimple("language")
            {
                Label = "Language",
                Type = eInputParameterType.QlikString,
                UiType = eParameterExUIType.Qlik_DropDown
            };
            // The dropdown offers four languages, but the custom rule below narrows that list when
            // mode is document.
            pSentimentLanguage.
                SetPossibleValues("auto", "en", "de", "es").
                SetValidateAgainstPossibleVals();
            // Captured by the closure below, so the rule and its message see the same two accepted
            // values.
            string[] validLang = new string[] { "auto", "en" };
            // The message text in the second argument is built once, here, so the mode it names is
            // whatever pSentimentMode held at construction time, not at validation time.
            pSentimentLanguage.AddValidationRule(
                new CustomValidationRule(
                    str => {
                        // Empty or null language skips the check, and CreatePostDataForSentiment
                        // then leaves the language field out entirely.
                        if (!string.IsNullOrEmpty(str))
                        {
                            // The rule rejects a language that contains neither "auto" nor "en"
                            // only when mode is document; for example "de" fails under document
                            // but passes under tweet, and "en" passes under both.
                            if (!validLang.Any(str.Contains) && (pSentimentMode.CurrentValue == "document"))
                                throw new APIConnectorInvalidParameterException(
                                    $"Language must be one of {string.Join(", ", validLang)} for mode {pSentimentMode.CurrentValue}.",
                                    pSentimentLanguage.Key, this);
                        }
                    }, $"language must be one of {string.Join(", ", validLang)} for mode '{pSentimentMode.CurrentValue}'.")
                );
            #endregion

            #region Summarization inputs
            // The summary language parameter uses the same "language" key as the sentiment one. It
            // also accepts the older "summarizeLanguage" key and offers a wider list of languages.
            pSummarizeLanguage = new ParameterSimple("language")
            {
                OldKeys = new string[] { "summarizeLanguage" },
                Label = "Language",
                Type = eInputParameterType.QlikString,
                UiType = eParameterExUIType.Qlik_DropDown,
            };
            pSummarizeLanguage.
                SetPossibleValues("auto", "en", "de", "fr", "it", "es", "pt").
                SetValidateAgainstPossibleVals();

            pSentimentTitle = new ParameterSimple("title")
            {
                Label = "Title",
                Type = eInputParameterType.QlikString,
                Notes = "Title of the text to summarize."
            };

            // Both length inputs are numeric and bounded from 1 to 100. They are read later as
            // nullable ints, and the post builder adds each one only when it is set.
            pSentimentSentencesNumber = new ParameterSimple("sentencesNumber")
            {
                Label = "Number of sentences",
                Type = eInputParameterType.QlikNumeric,
                Minimum = 1,
                Maximum = 100,
                Notes = "Summary length as number of sentences."
            };

            pSentimentSentencesPercentage = new ParameterSimple("sentencesPercentage")
            {
                Label = "Summary length %",
                Type = eInputParameterType.QlikNumeric,
                Minimum = 1,
                Maximum = 100,
                Notes = "Summary length as percentage of original document."
            };
            #endregion

            // The call-rate parameter is listed on the check table only when running integrated in
            // the host; either way, the check table requires the id and key.
            if (!HostServices.Environment.IsRunningIntegratedInSense)
            {
                ts.AddTableDefinition("CanAuthenticate")
                    .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                    .AsRequired(pSentimentAppId, pSentimentAppKey)
                    .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));
            }
            else
            {
                ts.AddTableDefinition("CanAuthenticate")
                    .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                    .AsRequired(pSentimentAppId, pSentimentAppKey)
                    .AsOptional(pSentimentAPICallsPerMinute)
                    .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));
            }

            // Sentiment analysis table
            ts.AddTableDefinition("Sentiment")
                .AsRequired(pSentimentAppId,
                            pSentimentAppKey)
                .AsOptional(pSentimentAPICallsPerMinute)
                .AtLeastOneOf(pSentimentText,
                              pSentimentUrl)
                .AsOptional(pSentimentMode,
                            pSentimentLanguage)
                .SetNotes($"Extracts sentiment from a piece of text such as a tweet, a review or an article." +
                          $"<br />" +
                          $"<strong>Note: you must specify {pSentimentText.Label} or {pSentimentUrl.Label}. " +
                          $"If you specify both, {pSentimentText.Label} will take precedence.</strong>");

            // Summarization tables
            ts.AddTableDefinition("SummarizeText")
                .AsRequired(pSentimentAppId,
                            pSentimentAppKey)
                .AsOptional(pSentimentAPICallsPerMinute)
                .AsRequired(pSentimentTitle,
                            pSentimentText)
                .AtLeastOneOf(pSentimentSentencesNumber,
                              pSentimentSentencesPercentage)
                .AsOptional(pSummarizeLanguage)
                .SetNotes($"Provides an easy way of summarizing a document such as a news article or blog post into a few key sentences." +
                          $"<br />" +
                          $"<strong>Note: you must specify {pSentimentSentencesNumber.Label} or {pSentimentSentencesPercentage.Label}. " +
                          $"If you specify both, {pSentimentSentencesPercentage.Label} will take precedence.</strong>");

            // URL summaries require only the URL, whereas SummarizeText requires title and text;
            // both share the length and language inputs and the same endpoint.
            ts.AddTableDefinition("SummarizeUrl")
                .AsRequired(pSentimentAppId,
                            pSentimentAppKey)
                .AsOptional(pSentimentAPICallsPerMinute)
                .AsRequired(pSentimentUrl)
                .AtLeastOneOf(pSentimentSentencesNumber,
                              pSentimentSentencesPercentage)
                .AsOptional(pSummarizeLanguage)
                .SetNotes($"Provides an easy way of summarizing a document such as a news article or blog post into a few key sentences." +
                          $"<br />" +
                          $"<strong>Note: you must specify {pSentimentSentencesNumber.Label} or {pSentimentSentencesPercentage.Label}. " +
                          $"If you specify both, {pSentimentSentencesPercentage.Label} will take precedence.</strong>");
        }

        /// <summary>
        /// Runs before each request made through _httpHelper. It expects e.State to be the State
        /// passed to MakeRequest or Post, and the cast fails for any other object.
        /// </summary>
        private void onConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
        {
            State state = (State)e.State;
            e.WebRequest.Headers.Add("X-AYLIEN-TextAPI-Application-ID", state.AppId);
            e.WebRequest.Headers.Add("X-AYLIEN-TextAPI-Application-Key", state.AppKey);
            // Asks for an XML response, which WriteTable loads as an XmlDocument, and declares the
            // form-encoded body that the post builders produce.
            e.WebRequest.Accept = "text/xml";
            e.WebRequest.ContentType = "application/x-www-form-urlencoded";
        }


        /// <summary>
        /// A per-request copy of the parameter values, so a request keeps consistent inputs even
        /// though the parameter objects are shared fields.
        /// </summary>
        private class Inputs
        {
            internal string sentimentAppId,
                sentimentAppKey,
                sentimentText,
                sentimentUrl,
                sentimentMode,
                sentimentLanguage,
                summarizeLanguage,
                sentimentTitle;
            internal int? sentimentSentencesNumber,
                sentimentSentencesPercentage;
            internal int maxAPICallsPerMinute;

            /// <summary>
            /// Builds a new State on each access, holding only the id and key that the header hook
            /// needs.
            /// </summary>
            public State Sentiment => new State(sentimentAppId, sentimentAppKey);
        }

        /// <summary>
        /// Immutable credential carrier passed through the HTTP helper as request state.
        /// </summary>
        private class State
        {
            public string AppId
            {
                get;
            }
            public string AppKey
            {
                get;
            }
            public State(string appId,
                        string appKey)
            {
                AppId = appId;
                AppKey = appKey;
            }
        }

        protected override void onRequestTable(APIConnectorInterfaces.RequestPackage r)
        {
            #region Fetch all inputs
            Inputs i = new Inputs();
            // Values are copied inside the thread-safe validate-and-update callback, so concurrent
            // requests cannot see each other's current values; validation failures surface from
            // this call before any API request is made.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                i.sentimentAppId = pSentimentAppId.CurrentValue;
                i.sentimentAppKey = pSentimentAppKey.CurrentValue;
                i.sentimentText = pSentimentText.CurrentValue;
                i.sentimentUrl = pSentimentUrl.CurrentValue;
                i.sentimentMode = pSentimentMode.CurrentValue;
                i.sentimentLanguage = pSentimentLanguage.CurrentValue;
                i.summarizeLanguage = pSummarizeLanguage.CurrentValue;
                i.sentimentTitle = pSentimentTitle.CurrentValue;
                i.sentimentSentencesNumber = pSentimentSentencesNumber.CurrentValueAsInt();
                i.sentimentSentencesPercentage = pSentimentSentencesPercentage.CurrentValueAsInt();
                // A missing or unparsable call rate falls back to the default of 60.
                i.maxAPICallsPerMinute = pSentimentAPICallsPerMinute.CurrentValueAsInt(DEFAULT_MAX_SENTIMENT_CALLS_PER_MINUTE);
            });

            string tn = r.TableName;
            switch (tn)
            {
                case "CanAuthenticate":
                    // The auth check sends a real sentiment GET with fixed, URL-encoded sample
                    // text; any successful response counts as authenticated.
                    String url = $"https://api.aylien.com/api/v1/sentiment?text={Helpers.Web.UrlEncode("test authentication")}";
                    WriteAuthCheckTable(url, i.Sentiment, i, r);
                    return;

                case "Sentiment":
                    // This runtime check backs up the table's at-least-one-of rule, so a sentiment
                    // request without text or URL fails before any call is made or counted.
                    if (string.IsNullOrEmpty(i.sentimentText) && string.IsNullOrEmpty(i.sentimentUrl))
                    {
                        throw new APIConnectorException("You need to set either Text or Url.", this);
                    }
                    WriteTable("https://api.aylien.com/api/v1/sentiment",
                        i.Sentiment,
                        i,
                        r,
                        "//result",
                        SELS.Sentiment);
                    return;
                // Both summary tables share the endpoint and row selector;
                // CreatePostDataForSummarization tells them apart by table name.
                case "SummarizeText":
                case "SummarizeUrl":
                    WriteTable("https://api.aylien.com/api/v1/summarize",
                        i.Sentiment,
                        i,
                        r,
                        "//result/sentences/sentence",
                        SELS.Summarization);
                    return;

                // Any table name that was not defined in PopulateTableSet ends up here.
                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
            #endregion
        }

        /// <summary>
        /// Calls that use the same app id share one throttler, because the key is built from a hash
        /// of the id. The interval comes from the configured calls per minute, so raising the plan
        /// rate shortens the wait.
        /// </summary>
        APIConnectorInterfaces.Interfaces.ICallThrottler GetCallThrottler(Inputs i)
        {
            string key = $"throttler-{Helpers.Util.Sha1HashNotSecure(i.sentimentAppId)}";
            int intervalMs = Helpers.Throttling.MsFromMaxCallsPerMinute(i.maxAPICallsPerMinute);

            return GetCallThrottler(key, intervalMs);
        }

        /// <summary>
        /// Always writes exactly one row, because request failures are caught and reported in the
        /// row rather than thrown.
        /// </summary>
        private void WriteAuthCheckTable(string url,
            State state,
            Inputs i,
            RequestPackage r)
        {
            using (DataTable dt = new DataTable())
            {
                dt.Columns.Add("authenticated");
                dt.Columns.Add("error_message");


                try
                {
                    // The throttle wait comes before the start time is taken, so tracked call
                    // duration excludes time spent waiting.
                    GetCallThrottler(i).Wait();

                    DateTime started = DateTime.Now;
                    _httpHelper.MakeRequest(APIConnectorInterfaces.HTTP_and_Authorisation.eHTTPMethod.GET, url, enclosedEntityStringOrByteArray: null, state: state);
                    base.TrackAPICall(started, APIConnectorInterfaces.Interfaces.Connector_Services.TrackingInfo.Table(r.TableName));

                    // On success the error column holds "NA" rather than an empty value.
                    dt.Rows.Add("true", "NA");
                }
                catch (Exception e)
                {
                    // When the exception chain holds a web error, its parsed summary is written;
                    // otherwise the plain exception message is used.
                    WebExceptionDetails wed = WebExceptionDetails.FindAndParseWebException(e);
                    dt.Rows.Add("false", wed == null ? e.Message : wed.GetAsSummaryString(", ", false));
                }
                r.WriteSingle(dt);
            }
        }

        /// <summary>
        /// Fields are added only when non-empty, except mode, which is always sent. For example,
        /// text "great" with an empty URL and language yields the fields text and mode only. If
        /// both text and URL are set, both fields are sent.
        /// </summary>
        private string CreatePostDataForSentiment(Inputs i, RequestPackage r)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();

            if (!string.IsNullOrEmpty(i.sentimentUrl))
                fields["url"] = i.sentimentUrl;
            if (!string.IsNullOrEmpty(i.sentimentText))
                fields["text"] = i.sentimentText;
            fields["mode"] = i.sentimentMode;
            if (!string.IsNullOrEmpty(i.sentimentLanguage))
                fields["language"] = i.sentimentLanguage;

            return Helpers.Web.GetHttpPostString(fields);
        }

        /// <summary>
        /// Text summaries always send text and title, and URL summaries send only the URL. Each
        /// length field is added when not null, so with sentencesNumber 3 and no percentage only
        /// sentences_number=3 goes out. Both are sent when both are set.
        /// </summary>
        private string CreatePostDataForSummarization(Inputs i, RequestPackage r)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();

            if (r.TableName == "SummarizeUrl")
                fields["url"] = i.sentimentUrl;
            else
            {
                fields["text"] = i.sentimentText;
                fields["title"] = i.sentimentTitle;
            }

            if (i.sentimentSentencesNumber != null)
                fields["sentences_number"] = i.sentimentSentencesNumber.ToString();
            if (i.sentimentSentencesPercentage != null)
                fields["sentences_percentage"] = i.sentimentSentencesPercentage.ToString();
            if (!string.IsNullOrEmpty(i.summarizeLanguage))
                fields["language"] = i.summarizeLanguage;

            return Helpers.Web.GetHttpPostString(fields);
        }

        /// <summary>
        /// Shared by the sentiment and summary tables: it builds the body for the table, waits on
        /// the throttler, and posts. It then loads the reply as XML and converts each node matched
        /// by nodeSelector into a row using the given column selectors.
        /// </summary>
        private void WriteTable(string url, State state, Inputs i, RequestPackage r,
            string nodeSelector, List<APIConnectorInterfaces.Tables_and_Data.Sels.Selector> selectors)
        {
            // Any table other than the two summary tables is treated as a sentiment request.
            string data = r.TableNameIsOneOf("SummarizeUrl", "SummarizeText")
                ? CreatePostDataForSummarization(i, r)
                : CreatePostDataForSentiment(i, r);

            GetCallThrottler(i).Wait();

            // Timing starts after the throttle wait, so only the HTTP round trip is tracked.
            DateTime started = DateTime.Now;
            String jsonResponse = _httpHelper.Post(url, data, state);
            base.TrackAPICall(started, APIConnectorInterfaces.Interfaces.Connector_Services.TrackingInfo.Table(r.TableName));

            // The response text is parsed as XML to match the XML Accept header, and an XML parse
            // error propagates as an exception.
            XmlDocument xd = Helpers.Xml.CreateSafeXmlDocument();
            xd.LoadXml(jsonResponse);
            // For sentiment the selector picks the result node, giving one row; for summaries each
            // sentence node becomes its own row.
            var rn = xd.SafeSelectNodes(nodeSelector);
            
            // The DataTable is disposed once written, so the caller must not keep it.
            using (DataTable dt = DataHelper.ConvertToDataTable(rn, selectors: selectors))
            {
                r.WriteSingle(dt);
            }
        }


        /// <summary>
        /// Adds derived date and time fields for any column whose name contains "publishedAt";
        /// every other column gets null, meaning no extra fields.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            if (columnName.Contains("publishedAt"))
            {
                // The first 10 characters are taken as the date and the 8 characters from position
                // 12 as the time, skipping the separator at position 11. Together they form the
                // timestamp expression, joined by a space.
                return new string[]
                {
                    APIConnectorInterfaces.GetAdditionalFieldsHelper.Timestamp($"left({columnName}, 10) & ' ' & mid({columnName}, 12, 8)", "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                    APIConnectorInterfaces.GetAdditionalFieldsHelper.Date($"left({columnName}, 10)", "YYYY-MM-DD", qualifier, columnName),
                    APIConnectorInterfaces.GetAdditionalFieldsHelper.Time($"mid({columnName}, 12, 8)", "hh:mm:ss", qualifier, columnName)
                };
            }
            else
                return null;
        }

        /// <summary>
        /// Declares that the connector needs access to every path under the API's version 1 base
        /// address.
        /// </summary>
        public override APIConnectorInterfaces.Interfaces.Connector_Interfaces.IRequiredPermissions GetRequiredPermissions()
        {
            return new APIConnectorInterfaces.Interfaces.Connector_Interfaces.SimpleRequiredPermissionsList(
                "https://api.aylien.com/api/v1/*");
        }

        #region Static links to populate setup.xml

        /// <summary>
        /// Adds nothing and returns the base implementation's links.
        /// </summary>
        public override IEnumerable<APIConnectorInterfaces.UsefulLink> GetAPIChangeLog()
        {
            return base.GetAPIChangeLog();
        }

        /// <summary>
        /// These link methods return fixed values that are used to fill in setup metadata.
        /// </summary>
        public override IEnumerable<APIConnectorInterfaces.UsefulLink> GetAPIDocs()
        {
            return APIConnectorInterfaces.UsefulLink.Single("API Documentation", "https://docs.aylien.com/textapi", "");
        }

        public override IEnumerable<APIConnectorInterfaces.UsefulLink> GetAPIStatusPage()
        {
            return APIConnectorInterfaces.UsefulLink.Single("API Status", "https://status.aylien.com/", "");
        }

        public override string GetRSSFeedForAPI()
        {
            return "https://aylien.com/blog/feed";
        }

        public override IEnumerable<APIConnectorInterfaces.UsefulLink> GetAPITermsOfUse()
        {
            return APIConnectorInterfaces.UsefulLink.Single("TERMS AND CONDITIONS - AYLIEN Text Analysis API", "https://aylien.com/terms", "");
        }

        public override APIConnectorInterfaces.Interfaces.Connector_Interfaces.ePriceBand GetPriceBand() => APIConnectorInterfaces.Interfaces.Connector_Interfaces.ePriceBand.MediumPremium;
        #endregion
    }
}
