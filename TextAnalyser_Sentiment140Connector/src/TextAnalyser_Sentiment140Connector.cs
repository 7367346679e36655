/*
 * Classifies the sentiment of text through the Sentiment140 HTTP API and exposes the results as
 * tables. PopulateTableSet must run first, because it sets the app id, HTTP helper, parameters and
 * validators that later calls read. onRequestTable snapshots parameter values, then chooses a
 * table. CanAuthenticate makes one test GET. Sentiment turns a single request, or each row of a
 * batched request, into BatchArg items. GetSentiment140SentimentTableBatched posts those items as
 * JSON, caching the response when there is exactly one item. It then converts the reply into table
 * rows with the selector lists from SELS.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace TextAnalyser_Sentiment140Connector
{
    public class TextAnalyser_Sentiment140Connector : APIConnectorBase
    {
        #region Constants
        /// <summary>
        /// Also returned as the permission scope, so every request URL here is built on it.
        /// </summary>
        private const string BASE_URL = "https://api.sentiment140.com/api/";
        #endregion

        #region Variables

        /// <summary>
        /// Read from connector settings in PopulateTableSet and appended unchanged right after the
        /// '?' of each request URL, so it forms the start of the query string.
        /// </summary>
        private string _appId;
        /// <summary>
        /// Serves twice: as the per-text length limit and as the size argument when the rows are
        /// split into request sublists.
        /// </summary>
        private const int MAX_TEXT_LENGTH = 1000;
        private const int MAX_QUERY_LENGTH = 200;

        private ParameterSimple pText;
        private ParameterSimple pQuery;
        private ParameterSimple pLang;

        private IHttpHelper _httpHelper = null;

        private IValidationRule _textValidator;
        private IValidationRule _queryValidator;
        #endregion

        /// <summary>
        /// Caching is required because GetSentiment140SentimentTableBatched stores and reuses
        /// responses for single-text requests.
        /// </summary>
        public override bool NeedCache
        {
            get
            {
                return true;
            }
        }

        public override bool AutomaticallyAddOtherDataTable()
        {
            return false;
        }

        /// <summary>
        /// The validators are kept in fields so that batched rows can be checked by the same rules.
        /// Those rows are read from the batched arguments rather than from the parameter objects.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            _appId = HostServices.Environment.ConnectorSettings.Get(ConnectorId, "AppId");
            _httpHelper = HostServices.GetHttpHelper();
            // Hooks the timeout handler, so every GET and POST made through this helper gets
            // per-attempt timeouts.
            _httpHelper.ConfigureRequest += _httpSentiment140_ConfigureRequest;

            pText = new ParameterSimple("text") { Label = "Message", Type = eInputParameterType.Required, UiType = eParameterExUIType.LargeText, Notes = $"The text you want to classify. Max {MAX_TEXT_LENGTH} characters." };
            _textValidator = new LengthValidationRule(MAX_TEXT_LENGTH);
            pText.AddValidationRule(_textValidator);

            pQuery = new ParameterSimple("query") { Label = "Query", Notes = $"Phrase or term you would like the sentiment for. The query field can handle multiple terms if you use the OR operator. The syntax is term1 OR term2 (e.g., Bill Gates OR Steve Ballmer). Max {MAX_QUERY_LENGTH} characters." };
            _queryValidator = new LengthValidationRule(MAX_QUERY_LENGTH); ;
            pQuery.AddValidationRule(_queryValidator);

            // Only en, es and auto are accepted. en is the default and is the one value later left
            // out of the request body.
            pLang = new ParameterSimple("Language")
            {
                OldKeys = new string[] { "Sentiment140_Language" },
                Label = "Language",
                Type = eInputParameterType.Required,
                ParameterMode = eInputParameterMode.Simple,
                DefaultValue = "en",
                InitialUIValue = "en",
                UiType = eParameterExUIType.ComboBox
            }.SetPossibleValues(new PossibleParameterValue("en", "English"),
                    new PossibleParameterValue("es", "Spanish"),
                    new PossibleParameterValue("auto", "Auto")
                )
                .SetValidateAgainstPossibleVals();

            // The connection check reads the authenticated column, where true means success and
            // error_message carries the reason. WriteAuthCheckTable produces exactly these
            // columns.
            ts.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

            // Text is required, while query and language are optional. Batch support lets one
            // request carry many rows, which onRequestTable handles separately.
            ts.AddTableDefinition("Sentiment")
                .SetSupportBatchRequests()
                .AddParameterSets(
                    ParameterSetCreator.Required(pText),
                    ParameterSetCreator.Optional(pQuery, pLang)
                );
        }

        protected override void onRequestTable(RequestPackage r)
        {
            // Filled inside the thread-safe validation callback, so the rest of the method works
            // on a snapshot rather than on the shared parameter objects.
            Inputs inputs = new();

            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                inputs.text = pText.CurrentValue;
                inputs.query = pQuery.CurrentValue;
                inputs.lang = pLang.CurrentValue;
            });

            #region Fetch Data

            switch (r.TableName)
            {
                case "CanAuthenticate":
                    WriteAuthCheckTable(r);
                    break;

                case "Sentiment":
                    {
                        // Each batched row carries its own text and query, so each one is
                        // validated here with the same length rules. The language still comes from
                        // the request's single parameter value.
                        if (r.AdditionalRequestInfo.RequestType == eRequestType.BatchedRequest)
                        {
                            var batchData = r.AdditionalRequestInfo.ConvertBatchedArgsToList(vals =>
                            {
                                string text = vals[pText.Key];
                                string query = vals[pQuery.Key];

                                _textValidator.Run(pText.Key, text, pText.Label);
                                _queryValidator.Run(pQuery.Key, query, pQuery.Label);

                                return new BatchArg
                                {
                                    text = text,
                                    query = query,
                                    rowKey = vals[CONSTS.ReservedParameterNames.rowKey]
                                };
                            });
                            GetSentiment140SentimentTableBatched(batchData, r, r.Progress, SELS.SENTIMENTBATCH,
                                                                            r.AdditionalRequestInfo, inputs.lang);
                        }
                        else
                        {
                            // A non-batched request becomes a one-item list with no row key. This
                            // makes the helper use the cache and the SENTIMENT selectors.
                            List<BatchArg> batchData = [];
                            batchData.Add(new BatchArg()
                            {
                                query = inputs.query,
                                text = inputs.text,
                            });
                            GetSentiment140SentimentTableBatched(batchData, r, r.Progress, SELS.SENTIMENT,
                                                                            r.AdditionalRequestInfo, inputs.lang);
                        }
                    }
                    break;

                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }

            #endregion
        }

        /// <summary>
        /// Makes one classify call with fixed text. The credential counts as valid when the GET and
        /// the JSON-to-XML conversion both finish without throwing; the selected node itself is not
        /// examined. Any exception becomes a false row carrying its message.
        /// </summary>
        private void WriteAuthCheckTable(RequestPackage r)
        {
            using var myDataTable = new DataTable();
            myDataTable.Columns.Add("authenticated");
            myDataTable.Columns.Add("error_message");

            try
            {
                // Check if someone has revoked the credentials
                string text = "Some dummy text to check the appid";

                string url = BASE_URL + "classify?" + _appId + "&text=" + Web.UrlEncode(text);
                var start = DateTime.Now;
                string response = _httpHelper.Get(url);
                HostServices.APICallTracker.TrackAPICall(start, TrackingInfo.Table(r.TableName));
                var analysed = DataHelper.ConvertJsonToXml(response).SelectSingleNode("//text"); // Assumes it is a correct response, by returning a text row

                myDataTable.Rows.Add("true", "NA");
            }
            catch (Exception ex)
            {
                myDataTable.Rows.Add("false", ex.Message);
            }

            r.WriteSingle(myDataTable);
        }

        /// <summary>
        /// Attempt 1 gets a 10 second timeout and attempt 3 gets 50 seconds. Other attempt numbers
        /// leave the timeout as the request already has it.
        /// </summary>
        private void _httpSentiment140_ConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
        {
            switch (e.AttemptNumber)
            {
                case 1: e.WebRequest.Timeout = 10000; break;
                case 3: e.WebRequest.Timeout = 50000; break;
            }
        }

        /// <summary>
        /// Sends one POST per sublist and writes each sublist's scored rows as a separate table
        /// write. The list must not be empty, because First throws on an empty sequence.
        /// </summary>
        private void GetSentiment140SentimentTableBatched(List<BatchArg> list, RequestPackage requestPackage, IProgress prog,
                                                                               IList<Selector> sels,
                                                                               AdditionalRequestInfo info,
                                                                               string lang)
        {
            // Caching applies only when exactly one text is sent. The key is the SHA-1 of the text
            // followed by the query, if there is one, then the language and the row key.
            string cacheKey = "";
            bool usingCache = false;
            var first = list.First();
            // Example: text good day, query phone, language en and no row key give the hashed
            // string good dayphone|en|. With no query the string is good day|en|.
            if (list.Count == 1)
            {
                string queryText = first.text;
                if (!String.IsNullOrEmpty(first.query)) {
                    queryText += first.query;
                }
                queryText += "|" + lang + "|" + first.rowKey;
                cacheKey = Util.Sha1HashNotSecure(queryText);
                usingCache = true;
            }

            // currentBatch numbers the sublists from 1 and is reported as the page number in API
            // call tracking.
            var batches = Util.GetSubLists(list, MAX_TEXT_LENGTH);
            int currentBatch = 0;

            batches.ForEach(batchOfTextsToScore => {
                currentBatch++;
                // Optional keys are left out rather than sent empty. So id appears only for rows
                // that have a row key, and the service echoes it back for the row key selector.
                var data = batchOfTextsToScore.Select(x => {
                                                            var d = new Dictionary<string, object>();
                                                            if (!String.IsNullOrEmpty(x.rowKey)) {
                                                                d["id"] = x.rowKey;
                                                            }
                                                            if (!String.IsNullOrEmpty(x.query)) {
                                                                d["query"] = x.query;
                                                            }
                                                            d["text"] = x.text;
                                                            return d;
                                                            }
                                                        );

                Dictionary<string, object> body = new();
                // language is written to the body only for es or auto, so en requests carry no
                // language key.
                if (lang == "es" || lang == "auto")
                {
                    body["language"] = lang;
                }
                body["data"] = data.ToArray();
                string json = Json.ToJson(body, true);
                
                string response = "";
                // With caching on there is a single row and therefore a single sublist, so one key
                // covers the whole request. An empty cached string counts as a miss and triggers a
                // fresh POST.
                if (usingCache)
                {
                    response = Cache.GetFromCache(cacheKey);
                }

                if (String.IsNullOrEmpty(response))
                {
                    var start = DateTime.Now;
                    response = _httpHelper.Post(BASE_URL + "bulkClassifyJson?" + _appId, json);
                    // Each call is tracked with the sublist number and that sublist's row count.
                    HostServices.APICallTracker.TrackAPICall(start, TrackingInfo.TableAndPage(requestPackage.TableName, currentBatch, ExtraInfo.Create($"CollectionSize={batchOfTextsToScore.Count}")));
                    if (usingCache)
                    {
                        Cache.SaveToCache(cacheKey, response);
                    }
                }

                var doc = DataHelper.ConvertJsonToXml(response);
                // Every data node in the response becomes one row through the given selectors. The
                // table is disposed when this lambda call ends.
                using var myDataTable = DataHelper.ConvertToDataTable(doc.SafeSelectNodes("//data"), sels);
                // Returning here ends only this sublist's lambda, so its table is not written.
                // ForEach still runs the later sublists, which post their requests and then reach
                // the same check.
                if (prog.Cancelled)
                    return;
                requestPackage.TableWriter.WriteTable(myDataTable);
                });
        }

        public override string Name
        {
            get
            {
                return "Garvovex Sentiment140 Connector";
            }
        }

        public override string HelpUrl
        {
            get { return ConvertHelpIdToURL("helpid:Sentiment140_connector"); }
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("API Docs", "http://help.sentiment140.com/api", "");
        }

        public override IRequiredPermissions GetRequiredPermissions()
        {
            // Scoped to BASE_URL, which covers both the classify and bulkClassifyJson paths.
            return new SimpleRequiredPermissionsList(BASE_URL);
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("Developer Agreement & Policy, Sentiment140 Developer Agreement", "http://help.sentiment140.com/api/terms", "");
        }


        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.Free;
        }

        public override string LefAttributeName
        {
            get
            {
                return "TEXTANALYSER";
            }
        }

        #region Helper methods

        /// <summary>
        /// Holds one request's parameter values copied out of the shared parameter objects.
        /// </summary>
        private class Inputs
        {
            internal string text;
            internal string query;
            internal string lang;
        }

        /// <summary>
        /// One text to score. rowKey is set only for batched rows and is sent to the service as id.
        /// </summary>
        private class BatchArg 
        {
            internal string text;
            internal string query;
            internal string rowKey;
        }

        #endregion

    }
}
