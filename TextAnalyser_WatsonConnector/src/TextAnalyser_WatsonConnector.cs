/*
 * Connects a host's table framework to a cloud natural-language-analysis service, exposing nine
 * tables: one credential check and eight analyses (categories, concepts, emotions, entities,
 * keywords, metadata, semantic roles, sentiment). PopulateTableSet must run first: it builds the
 * analyze URL from the connector's InstanceUrl setting, obtains the shared HTTP helper, attaches
 * the retry strategy and the request hook, and defines the parameters and tables. For each
 * request, onRequestTable copies the validated parameter values into an Inputs object and picks an
 * XPath and selector list. WriteTable then has BuildJSON make the body, posts it through the
 * cached HTTP path, converts the JSON reply to XML under a DATA root and turns the selected nodes
 * into one DataTable.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Text;

namespace TextAnalyser_WatsonConnector
{
    public class TextAnalyser_WatsonConnector : APIConnectorBase
    {
        /// <summary>
        /// Character cap shared by the Text, HtmlText and Target parameters; URLs get their own cap
        /// of 2500.
        /// </summary>
        public const int MaxLength = 2000000;
        // The service instance's URL (as https://api.us-south.natural-language-understanding.watson.cloud.ibm.com/instances/…)
        // is the connector setting "InstanceUrl"; PopulateTableSet reads it, and the analyze endpoint is under it.
        private string API_ROOT_URL;
        #region Defining
        public override string Name
        {
            get { return "Garvovex Watson Natural Language Understanding Connector"; }
        }

        public override string HelpUrl
        {
            get { return ConvertHelpIdToURL("helpid:Watson_connector"); }
        }

        public override bool NeedCache { get { return true; } }

        /// <summary>
        /// These parameter objects are shared fields reused across requests; onRequestTable copies
        /// their current values into an Inputs object before any work is done.
        /// </summary>
        ParameterSimple pApiKey;
        ParameterSimple pText;
        ParameterSimple pUrl;
        ParameterSimple pHtml;
        ParameterSimple pHtmlText;
        ParameterSimple pLimitEntitiesAndKeywords;
        ParameterSimple pLimitConcept;
        ParameterSimple pLimitSemantic;
        ParameterSimple pTarget;
        IHttpHelper _http;

        protected override void PopulateTableSet(TableSet ts)
        {
            // The service version travels as a query string on every call, so every table posts to
            // this one URL and differs only in the JSON body.
            API_ROOT_URL = HostServices.Environment.ConnectorSettings.Get(ConnectorId, "InstanceUrl") + "/v1/analyze?version=2019-07-12";
            _http = HostServices.GetHttpHelper();
            // The retry strategy and the ConfigureRequest hook attach to the single helper that
            // all tables use, so changing either affects every request.
            _http.SetRetryStrategy(WatsonRetryStrategy);
            _http.ConfigureRequest += _http_ConfigureRequest;

            pApiKey = new ParameterSimple("apiKey") { Label = "API Key", Type = eInputParameterType.String, UiType = eParameterExUIType.Password, Encrypted = true, ParameterMode = eInputParameterMode.RequiredConnStr, IsConnectionParam = true };
            pText = new ParameterSimple("Text") { Label = "Text", Type = eInputParameterType.String, UiType = eParameterExUIType.HugeString };
            pText.AddValidationRule(new LengthValidationRule(MaxLength));
            pUrl = new ParameterSimple("Url") { Label = "URL", Type = eInputParameterType.String };
            pUrl.AddValidationRule(new LengthValidationRule(2500));
            pHtml = new ParameterSimple("Html") { Label = "HTML", Type = eInputParameterType.Boolean, DefaultValue = bool.FalseString, InitialUIValue = bool.FalseString, Notes = "Select if the text is HTML formatted" };
            pHtmlText = new ParameterSimple("HtmlText") { Label = "HTML", Type = eInputParameterType.String, UiType = eParameterExUIType.HugeString };
            pHtmlText.AddValidationRule(new LengthValidationRule(MaxLength));
            // The three limit parameters share the visible name "Limit" but have distinct second
            // identifiers and ranges (1–50, 1–250, 1–100000), and each table lists only the one
            // that applies to it.
            pLimitConcept = new ParameterSimple("Limit", "LimitConcept") { Label = "Limit", Type = eInputParameterType.Integer, Notes = "Default 8, maximum 50.", Minimum = 1, Maximum = 50 };
            pLimitEntitiesAndKeywords = new ParameterSimple("Limit", "EntitiesAndKeywords") { Label = "Limit", Type = eInputParameterType.Integer, Notes = "Default: 50, Maximum: 250", Minimum = 1, Maximum = 250 };
            pLimitSemantic = new ParameterSimple("Limit", "LimitSemanticRoles") { Label = "Limit", Type = eInputParameterType.Integer, Notes = "Maximum number of semantic role results to return. Default: 50", Minimum = 1, Maximum = 100000 };
            pTarget = new ParameterSimple("Target") { Label = "Target", Type = eInputParameterType.String, Notes = "Enter comma-separated list of words found in the text. Leave empty to analyse the entire document." };
            pTarget.AddValidationRule(new LengthValidationRule(MaxLength));

            // The check table reports through its "authenticated" column, where "true" means
            // success, and carries any failure text in "error_message"; WriteAuthCheckTable fills
            // exactly these two columns.
            ts.AddTableDefinition("CanAuthenticate").SetIsConnectionCheckTable("authenticated", "true", "error_message").AsRequired(pApiKey).SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));
            // Most analysis tables accept exactly one of URL or Text, with the Html flag switching
            // how Text is sent; Metadata instead pairs URL with HtmlText.
            ts.AddTableDefinition("Categories").AsRequired(pApiKey).AsExactlyOneOf(pUrl, pText).AsOptional(pHtml).SetNotes("Used to categorise your content. It will return the top three categories. <a href='https://console.bluemix.net/docs/services/natural-language-understanding/categories.html' target='_blank'>This page</a> shows the complete list of categories. Supported languages: English, Korean ");
            ts.AddTableDefinition("Concepts").AsRequired(pApiKey).AsExactlyOneOf(pUrl, pText).AsOptional(pHtml, pLimitConcept).SetNotes("Used to recognise concepts that are related to the text. Supported languages: English, Korean, Spanish");
            ts.AddTableDefinition("Emotions").AsRequired(pApiKey).AsExactlyOneOf(pUrl, pText).AsOptional(pHtml, pTarget).SetNotes("Used to find the emotions conveyed by the entire text or around the target phrases specified in the target input parameter. Supported language: English");
            ts.AddTableDefinition("Entities").AsRequired(pApiKey).AsExactlyOneOf(pUrl, pText).AsOptional(pHtml, pLimitEntitiesAndKeywords).SetNotes("Used to identify entities in the text. Will include sentiment and emotion analysis for the detected entities. Supported languages: English, French, German, Italian, Portugese, Russian, Spanish, Swedish");
            ts.AddTableDefinition("Keywords").AsRequired(pApiKey).AsExactlyOneOf(pUrl, pText).AsOptional(pHtml, pLimitEntitiesAndKeywords).SetNotes("Returns identified keywords. Include sentiment and emotion analysis for the detected keywords. Supported languages: English, French, German, Italian, Portuguese, Russian, Spanish, Swedish");
            ts.AddTableDefinition("Metadata").AsRequired(pApiKey).AsExactlyOneOf(pUrl, pHtmlText).SetNotes("Returns metadata for either the HTML or URL.");
            ts.AddTableDefinition("SemanticRoles").AsRequired(pApiKey).AsExactlyOneOf(pUrl, pText).AsOptional(pHtml, pLimitSemantic).SetNotes("Used to parse sentences into subject, action and object form. Supported languages: English, Spanish");
            ts.AddTableDefinition("Sentiment").AsRequired(pApiKey).AsExactlyOneOf(pUrl, pText).AsOptional(pHtml, pTarget).SetNotes("Analyse the sentiment of the content or towards a list of target phrases from the text. Supported languages: Arabic, English, French, German, Italian, Korean, Portuguese, Russian, Spanish");
        }


        /// <summary>
        /// Adds headers only when the request state is a BasicAuth; every Post in this class passes
        /// one, so every request gets a JSON content type and a Basic authorization header.
        /// </summary>
        private void _http_ConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
        {
            BasicAuth bAuth = e.State as BasicAuth;
            if (bAuth != null)
            {
                e.WebRequest.ContentType = "application/json";
                e.WebRequest.Headers.Add("Authorization", bAuth.GetAuthHeaderValue());

            }
        }
        #endregion

        #region Retry logic

        /// <summary>
        /// The attempt counter lives in the closure, so each strategy object counts separately;
        /// calls 1 and 2 may retry, and the third call returns false no matter what the error is.
        /// </summary>
        private IRetryWebRequestStrategy WatsonRetryStrategy()
        {
            int attempt = 0;
            const int maximumAttempts = 2;
            return new SimpleRetryWebRequestStrategy(
                strategy: ex =>
                {
                    attempt++;
                    if (attempt > maximumAttempts)
                        return false;

                    // Only HTTP 500 and 502 are retried; a missing or unparsable web error, or any
                    // other status such as 401 or 429, stops at once.
                    var details = WebExceptionDetails.FindAndParseWebException(ex);

                    // conditions for retrying a request
                    if (details == null || details.StatusCode != 500 && details.StatusCode != 502)
                        return false;

                    // handle the case of errors due to needing to wait
                    var serverGaveRetryDelayInSpecifically = details.ResponseHeader("Retry-After");
                    // A Retry-After holding a positive whole number of seconds is honoured, so "5"
                    // sleeps five seconds; a zero, a negative value or a non-numeric form such as
                    // an HTTP date falls through to the one-second default.
                    int serverGaveRetryDelayInSeconds = 0;
                    if (!string.IsNullOrEmpty(serverGaveRetryDelayInSpecifically))
                        if (int.TryParse(serverGaveRetryDelayInSpecifically, out serverGaveRetryDelayInSeconds))
                            if (serverGaveRetryDelayInSeconds > 0)
                            {
                                // The sleep blocks the calling thread before the retry is allowed.
                                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(serverGaveRetryDelayInSeconds));
                                return true;
                            }

                    System.Threading.Thread.Sleep(1000);
                    return true;
                });
        }
        #endregion


        #region Connector

        /// <summary>
        /// Per-request snapshot of parameter values; a null limit means the user gave none, and
        /// BuildJSON then leaves the limit out of the body.
        /// </summary>
        class Inputs
        {
            internal string apiKey;
            internal string text;
            internal string url;
            internal string htmlText;
            internal bool html;
            internal string target;
            internal int? limitEntitiesAndKeywords;
            internal int? limitConcept;
            internal int? limitSemantic;
        }

        /// <summary>
        /// Routes each table name to a writer; a name not listed here raises
        /// APIConnectorUnsupportedTableException, so every new table defined in PopulateTableSet
        /// needs a case too.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            var i = new Inputs();
            // Values are read inside the validation callback, so the snapshot matches the values
            // that were just validated for this request.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {

                i.apiKey = pApiKey.CurrentValue;
                i.text = pText.CurrentValue;
                i.url = pUrl.CurrentValue;
                i.html = pHtml.CurrentValueAsBool();
                i.htmlText = pHtmlText.CurrentValue;
                i.limitEntitiesAndKeywords = pLimitEntitiesAndKeywords.CurrentValueAsInt();
                i.limitConcept = pLimitConcept.CurrentValueAsInt();
                i.limitSemantic = pLimitSemantic.CurrentValueAsInt();
                i.target = pTarget.CurrentValue;
            });

            switch (r.TableName)
            {
                case "CanAuthenticate":
                    WriteAuthCheckTable(r, i);
                    break;
                case "Categories":
                    WriteTable(r, i, tableName: "Categories", xPath: "//DATA/categories", SELS: SELS.Categories);
                    break;
                case "Concepts":
                    WriteTable(r, i, tableName: "Concepts", xPath: "//DATA/concepts", SELS: SELS.Concepts);
                    break;
                case "Emotions":
                    // This target test must match the one in BuildJSON: with targets the request
                    // sets document to false and the reply is read from emotion/targets, otherwise
                    // from emotion/document.
                    if (!string.IsNullOrEmpty(i.target))
                    {
                        WriteTable(r, i, "Emotions", "//DATA/emotion/targets", SELS.TargetEmotions);
                    }
                    else
                    {
                        WriteTable(r, i, "Emotions", "//DATA/emotion/document", SELS.Emotions);
                    }
                    break;
                case "Entities":
                    WriteTable(r, i, tableName: "Entities", xPath: "//DATA/entities", SELS: SELS.Entities);
                    break;
                case "Keywords":
                    WriteTable(r, i, tableName: "Keywords", xPath: "//DATA/keywords", SELS: SELS.Keywords);
                    break;
                case "Metadata":
                    WriteTable(r, i, tableName: "Metadata", xPath: "//DATA/metadata", SELS: SELS.Metadata);
                    break;
                case "SemanticRoles":
                    WriteTable(r, i, tableName: "SemanticRoles", xPath: "//DATA/semantic_roles", SELS: SELS.SemanticRoles);
                    break;
                case "Sentiment":
                    // Same target split as Emotions, reading sentiment/targets or
                    // sentiment/document depending on whether Target is empty.
                    if (!string.IsNullOrEmpty(i.target))
                    {
                        WriteTable(r, i, "Sentiment", "//DATA/sentiment/targets", SELS.TargetSentiment);
                    }
                    else
                    {
                        WriteTable(r, i, "Sentiment", "//DATA/sentiment/document", SELS.Sentiment);
                    }
                    break;
                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }



        /// <summary>
        /// Proves the key works by running a real Sentiment analysis on fixed text; success writes
        /// the row ("true", "OK"), and any exception, retries included, becomes ("false", message)
        /// rather than propagating.
        /// </summary>
        private void WriteAuthCheckTable(RequestPackage r, Inputs i)
        {

            BasicAuth bAuth = new BasicAuth(i.apiKey);
            using (var dt = new DataTable())
            {
                dt.Columns.Add("authenticated");
                dt.Columns.Add("error_message");
                try
                {
                    // Overwrites the request's text so BuildJSON always has content; if the Html
                    // flag is set, this text is still sent under the "html" key.
                    i.text = "Test authentication";
                    var requestStart = DateTime.Now;
                    // This path skips the response cache, so every check reaches the service and
                    // is tracked as an API call.
                    _http.Post(API_ROOT_URL, BuildJSON(i, "Sentiment"), bAuth);
                    HostServices.APICallTracker.TrackAPICall(requestStart, TrackingInfo.Table(r.TableName));
                    dt.Rows.Add("true", "OK");
                }
                catch (Exception exn)
                {
                    dt.Rows.Add("false", exn.Message);
                }
                r.WriteSingle(dt);
            }
        }

        private void WriteTable(RequestPackage r, Inputs i, string tableName, string xPath, System.Collections.Generic.IList<APIConnectorInterfaces.Tables_and_Data.Sels.Selector> SELS )
        {
            // Only in preview while the host reports IsRunningIntegratedInSense are the limits
            // capped: a requested 200 becomes the smaller of 200 and
            // CONSTS.SENSE_PREVIEW_ROW_LIMIT, and a null limit stays null.
            if (r.Environment == eEnvironment.Preview && HostServices.Environment.IsRunningIntegratedInSense)
            {
                if (i.limitSemantic.HasValue)
                {
                    i.limitSemantic = Math.Min(CONSTS.SENSE_PREVIEW_ROW_LIMIT, i.limitSemantic.Value);
                }
                if (i.limitEntitiesAndKeywords.HasValue)
                {
                    i.limitEntitiesAndKeywords = Math.Min(CONSTS.SENSE_PREVIEW_ROW_LIMIT, i.limitEntitiesAndKeywords.Value);
                }
                if (i.limitConcept.HasValue)
                {
                    i.limitConcept = Math.Min(CONSTS.SENSE_PREVIEW_ROW_LIMIT, i.limitConcept.Value);
                }
            }

            BasicAuth bAuth = new BasicAuth(i.apiKey);
            // The JSON is built after the clamping, so the capped limits reach both the request
            // and the cache key.
            var data = BuildJSON(i, tableName);

            string responseText;
            // The key hashes the URL and the full JSON body; the API key goes in a header, not the
            // body, so it is not part of the key.
            var responseCacheKey = Util.Sha1HashNotSecure(API_ROOT_URL + " - " + data);
            responseText = Cache.GetFromCache(responseCacheKey);
            // An empty cached value counts as a miss, so a request is made and the API call
            // tracked only on a miss, and the response is saved under the same key.
            if (string.IsNullOrEmpty(responseText))
            {
                var requestStart = DateTime.Now;
                responseText = _http.Post(API_ROOT_URL?? "", data, bAuth);
                HostServices.APICallTracker.TrackAPICall(requestStart, TrackingInfo.Table(r.TableName));
                Cache.SaveToCache(responseCacheKey, responseText);
            }

            // The converted XML is rooted at DATA, which is why every XPath passed in starts with
            // //DATA/.
            var parsedAnalysis = DataHelper.ConvertJsonToXml(responseText, DataHelperRenameAction.NoRename, "DATA");


            var nodes = parsedAnalysis.SafeSelectNodes(xPath);
            // The selector list passed by onRequestTable decides the columns taken from each
            // selected node.
            var dt = DataHelper.ConvertToDataTable(nodes, SELS);
            using (dt)
            {
                r.WriteSingle(dt);
            }
        }

        /// <summary>
        /// Builds the analyze body: one content key chosen by precedence, then a "features" object
        /// for the given table. With the Html flag set, Text goes under "html"; otherwise Text goes
        /// under "text", then URL under "url", then HtmlText under "html". If all are empty, no
        /// content key is written.
        /// </summary>
        string BuildJSON(Inputs i, string table)
        {
            var payloadObject = new Dictionary<string, object>();
            try
            {
                if (i.html && !string.IsNullOrEmpty(i.text))
                {
                    payloadObject["html"] = i.text;
                }
                else if (!string.IsNullOrEmpty(i.text))
                {
                    payloadObject["text"] = i.text;
                }
                else if (!string.IsNullOrEmpty(i.url))
                {
                    payloadObject["url"] = i.url;
                }
                else if (!string.IsNullOrEmpty(i.htmlText))
                {
                    payloadObject["html"] = i.htmlText;
                }

                // A table name not listed here gets no "features" key at all.
                switch (table)
                {
                    case "Categories":
                        payloadObject["features"] = new { categories = new { } };
                        break;
                    case "Concepts":
                        // A null int? gives an empty string from ToString, so this test is true
                        // exactly when no limit was given; Entities and SemanticRoles test the
                        // opposite sense but reach the same result.
                        if (string.IsNullOrEmpty(i.limitConcept.ToString()))
                        {
                            payloadObject["features"] = new { concepts = new { } };
                        }
                        else
                        {
                            payloadObject["features"] = new { concepts = new { limit = i.limitConcept} };
                        }
                        break;
                    case "Emotions":
                        if (!string.IsNullOrEmpty(i.target))
                        {
                            // Split on commas with no trimming, so "price, service" yields "price"
                            // and " service", spaces kept.
                            var targetArray = i.target.Split(',');
                            payloadObject["features"] = new { emotion = new { targets = targetArray, document = false }  };
                        }
                        else
                        {
                            payloadObject["features"] = new { emotion = new { } };
                        }
                      
                        break;
                    case "Entities":
                        if (!string.IsNullOrEmpty(i.limitEntitiesAndKeywords.ToString()))
                        {
                            // Entities and Keywords always ask for per-item sentiment and emotion
                            // as well.
                            payloadObject["features"] = new { entities = new { sentiment = true, emotion = true, limit = i.limitEntitiesAndKeywords } };
                        }
                        else
                        {
                            payloadObject["features"] = new { entities = new { sentiment = true, emotion = true  } };
                        }
                       
                        break;
                    case "Keywords":
                        if (string.IsNullOrEmpty(i.limitEntitiesAndKeywords.ToString()))
                        {
                            payloadObject["features"] = new { keywords = new { sentiment = true, emotion = true } };
                        }
                        else
                        {
                            payloadObject["features"] = new { keywords = new { sentiment = true, emotion = true, limit = i.limitEntitiesAndKeywords} };
                        }
                        break;
                    case "Metadata":
                        payloadObject["features"] = new { metadata = new { } };
                        break;
                    case "SemanticRoles":
                        if (!string.IsNullOrEmpty(i.limitSemantic.ToString()))
                        {
                            // Semantic roles always ask for entities and keywords inside each
                            // role.
                            payloadObject["features"] = new { semantic_roles = new { entities = true, keywords = true, limit = i.limitSemantic } };
                        }
                        else
                        {
                            payloadObject["features"] = new { semantic_roles = new { entities = true, keywords = true } };
                        }
                        break;
                    case "Sentiment":
                        if (!string.IsNullOrEmpty(i.target))
                        {
                            var targetArray = i.target.Split(',');
                            payloadObject["features"] = new { sentiment = new { targets = targetArray, document = false } };
                        }
                        else
                        {
                            payloadObject["features"] = new { sentiment = new { } };
                        }
                        break;
                }
            }
            catch (Exception exn)
            {
                throw new APIConnectorException(exn.InnerException.ToString(), this);
            }
            // Keys stay exactly as written ("semantic_roles" included), since camel-casing is
            // turned off.
            return Json.ToJson(payloadObject, camelCaseKeys: false);
        }

        /// <summary>
        /// Wraps the API key for the ConfigureRequest hook, and its presence as request state is
        /// what triggers that hook.
        /// </summary>
        class BasicAuth
        {
            readonly string _apiKey;

            public BasicAuth(string apiKey)
            {
                _apiKey = apiKey;
            }

            public string GetAuthHeaderValue()
            {
                // The user name is the literal "apikey" and the password is the key, so the header
                // is "Basic " followed by the Base64 of the UTF-8 bytes of "apikey:<key>".
                string auth = "apikey" + ":" + _apiKey;
                string enc = Convert.ToBase64String(Encoding.UTF8.GetBytes(auth));
                return "Basic " + enc;
            }
        }


        /// <summary>
        /// API_ROOT_URL is set only in PopulateTableSet, so this list reflects the configured
        /// instance only after that has run.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions()
        {
            return new SimpleRequiredPermissionsList(new[] { API_ROOT_URL });
        }

        /// <summary>
        /// Each of these link methods returns one fixed entry with an empty third argument.
        /// </summary>
        public override IEnumerable<APIConnectorInterfaces.UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("Terms of Use", "https://www.ibm.com/legal/us/en/", "");
        }

        public override IEnumerable<APIConnectorInterfaces.UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single("API Status", "https://status.ng.bluemix.net/", "");
        }

        public override IEnumerable<APIConnectorInterfaces.UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("API Docs", "https://console.bluemix.net/docs/services/natural-language-understanding/getting-started.html#getting-started-tutorial", "");
        }

        public override IEnumerable<APIConnectorInterfaces.UsefulLink> GetAPIChangeLog()
        {
            return UsefulLink.Single("Changelog", "https://console.bluemix.net/docs/services/natural-language-understanding/release-notes.html#release-notes", "");
        }

        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.Two;
        }

        public override string LefAttributeName => "TEXTANALYSER";
        #endregion
    }
}
