/*
 * Exposes the SurveyMonkey v3 REST API as connector tables. PopulateTableSet must run first: it
 * creates the OAuth2 objects, the shared HTTP helper, the call throttler and the survey and
 * collector parameters, then declares the tables. onRequestTable copies parameter values, checks
 * the access token and dispatches by table name to the writer methods. Each API call goes through
 * GetXml, which waits on the throttler, sends a GET and turns the JSON reply into XML under a DATA
 * root for XPath queries. Paged tables follow links/next. GetResponses joins survey details with
 * bulk responses to build one row per answer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using APIConnectorInterfaces;
using static APIConnectorInterfaces.CONSTS;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Implementations;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using Microsoft.CSharp.RuntimeBinder;
using SurveyMonkeyConnector.Helpers;
using SurveyMonkeyConnector.Helpers.GetResponses;

namespace SurveyMonkeyConnector {
    /// <summary>
    /// Most fields below are assigned only in PopulateTableSet, so members that use them (GetXml,
    /// GetRequiredPermissions, RunCommand) expect it to have run first.
    /// </summary>
    public class SurveyMonkeyConnector : APIConnectorBase, ICanRunCommand, IAmAnInterfaceWhichCanBeAppliedToAConnector {

        #region fields

        /// <summary>
        /// Every endpoint URL in this class is built by appending a path to this root.
        /// </summary>
        private readonly static string API_URL_ROOT = "https://api.surveymonkey.net/v3";
        /// <summary>
        /// Column names for which GetAdditionalFields returns derived timestamp, date and time
        /// fields; a column is matched by exact name in any table.
        /// </summary>
        private readonly static IList<string> DATE_COLS = new List<string> { "date_created", "date_modified", "date_last_login" };

        /// <summary>
        /// Shared by several table definitions; onRequestTable reads its CurrentValue only inside
        /// the validation callback.
        /// </summary>
        private ParameterSimple pSurveyId;
        private ParameterSimple pCollectorId;
        /// <summary>
        /// Holds the OAuth2 flow object; onRequestTable reads access_token from it for each
        /// request.
        /// </summary>
        private ParameterOAuth2Token _pOauthToken;

        /// <summary>
        /// GetRequiredPermissions reads its OAuth URLs, so it stays null until PopulateTableSet has
        /// run.
        /// </summary>
        private IOAuth2Implementation _oauth2;
        /// <summary>
        /// One helper serves every request, so the ConfigureRequest handler attached to it runs for
        /// each call made through GetXml.
        /// </summary>
        private IOAuth2APIHelper _httpAPI;
        /// <summary>
        /// Every GetXml call waits on this before sending its request.
        /// </summary>
        private ICallThrottler _callThrottler;

        #endregion

        #region overriden properties

        public override string Name { get { return "Garvovex SurveyMonkey Connector"; } }
        public override string HelpUrl { get { return ConvertHelpIdToURL("helpid:SurveyMonkey_connector"); } }
        public override string APIVersion { get { return "v3"; } }
        #endregion

        #region overriden methods
        /// <summary>
        /// Builds the OAuth2 objects, throttler and parameters from the client id and secret held
        /// in the host's connector settings, then declares the seven tables and the parameters each
        /// one requires.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts) {

            var clientId = this.HostServices.Environment.ConnectorSettings.GetClientId(this.ConnectorId);
            var clientSecret = this.HostServices.Environment.ConnectorSettings.GetClientSecret(this.ConnectorId);

            _oauth2 = new SurveyMonkeyOAuth2(clientId, clientSecret, this.HostServices.APICallTracker);
            _httpAPI = this.HostServices.GetOAuth2APIHelperNoRefreshToken();
            _httpAPI.ConfigureRequest += OnConfigureRequest;
            // The helper places the token in the query string under access_token, so the URLs
            // built in this class never include it themselves.
            _httpAPI.SetAccessTokenMode(eOAuth2AccessTokenPlacement.InQueryString, "access_token");

            _pOauthToken = new ParameterOAuth2Token(_oauth2);

            // Created here so it exists before the first GetXml call; it is keyed by a hash of the
            // client id.
            _callThrottler = CreateCallThrottler(clientId);

            pSurveyId = new ParameterSimple("surveyId") {
                Label = "Survey ID",
                ParameterMode = eInputParameterMode.OPTIONAL,
                Type = eInputParameterType.TEXT,
                Notes = "The survey id.",
                UiType = eParameterExUIType.dropdown,
                PossibleValueSource = ParameterSimple.ePossibleValueSource.calculated
            };

            // The calculated dropdown callback is set only outside the integrated host; in that
            // case RunCommand returns the same survey list through its GetItemsByProperty command.
            if (!HostServices.Environment.IsRunningIntegratedInSense) {
                pSurveyId.PopulatePossibleValues = () => {
                    // An absent setting gives an empty string, which
                    // GetSurveysForDropdownParameter turns into the missing-credentials entry
                    // instead of making a call.
                    var encryptedAccessToken = Settings.GetSetting(WellKnownSettingsKeys.OAUTH2_ENCRYPTED_ACCESS_TOKEN, "").ToString();
                    var possibleValues = GetSurveysForDropdownParameter(encryptedAccessToken);
                    pSurveyId.SetPossibleValues(possibleValues.ToArray());
                };
            }
            pSurveyId.AddValidationRule(new PopulateDropdownValidationRule());

            pCollectorId = new ParameterSimple("collectorId") {
                Label = "Collector ID",
                ParameterMode = eInputParameterMode.OPTIONAL,
                Type = eInputParameterType.TEXT,
                Notes = "The collector id."
            };

            // Marks this table as the connection check: a row whose authenticated column is "true"
            // means success, and error_message carries the reason otherwise.
            ts.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .AsRequired(_pOauthToken)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));
            ts.AddTableDefinition("GetUserDetails")
                .AsRequired(_pOauthToken)
                .SetNotes("Returns basic information about the authenticated user.");
            ts.AddTableDefinition("GetSurveyList")
                .AsRequired(_pOauthToken)
                .SetNotes("Retrieves a paged list of surveys in a user's account.");
            // Declared raw, so WriteRawTable writes the whole converted XML document instead of
            // rows.
            ts.AddTableDefinition("GetSurveyDetailsAsXml")
                .AsRequired(_pOauthToken, pSurveyId)
                .SetIsRaw()
                .SetNotes("Retrieves a given survey's metadata as XML.");
            ts.AddTableDefinition("GetCollectorList")
                .AsRequired(_pOauthToken, pSurveyId)
                .SetNotes("Retrieves a paged list of collectors for a survey in a user's account.");
            ts.AddTableDefinition("GetRespondentList")
                .AsRequired(_pOauthToken, pCollectorId)
                .SetNotes("Retrieves a paged list of respondents for a given survey.");
            // Needs only the survey id; the question text and the response pages are both fetched
            // from it inside onRequestTable.
            ts.AddTableDefinition("GetResponses")
                .AsRequired(_pOauthToken, pSurveyId)
                .SetNotes("Takes a list of respondent ids and returns the responses that correlate to them.");
        }

        /// <summary>
        /// Returns dropdown entries of survey id and title, fetched across all pages of the surveys
        /// endpoint. An empty token returns the single missing-credentials entry. An exception from
        /// the paged calls becomes one ERROR_POPULATING_DROPDOWN entry, appended after any surveys
        /// already gathered.
        /// </summary>
        private IList<PossibleParameterValue> GetSurveysForDropdownParameter(string encryptedAccessToken) {
            var possibleValues = new List<PossibleParameterValue>();
            if (!string.IsNullOrEmpty(encryptedAccessToken)) {
                // Decryption sits outside the try block, so a failure here reaches the caller
                // rather than becoming a dropdown entry.
                var access_token = ParamEncryptor.Decrypt(encryptedAccessToken);
                try {
                    // Runs once per page and appends to possibleValues, so entries from earlier
                    // pages are kept even if a later page throws.
                    void action(DataTable dt) {
                        foreach (DataRow row in dt.Rows) {
                            possibleValues.Add(new PossibleParameterValue((string)row["survey_id"], (string)row["title"]));
                        }
                    }

                    var url = API_URL_ROOT + "/surveys";

                    // No RequestPackage exists here, so a placeholder progress object stands in;
                    // the cancellation checks in WriteLoopedTable then read from it.
                    var progress = new DummyProgress();

                    WriteLoopedTable(url, progress, action, access_token, "//DATA/data", SELS.SM_surveyList, page => TrackingInfo.OperationAndPage("GetSurveysForDropdownParameter", page));
                }
                catch (Exception ex) {
                    // Looks for a web exception within ex; when one with a body is found, the
                    // API's own error message is shown to the user.
                    var webExceptionDetails = WebExceptionDetails.FindAndParseWebException(ex);

                    if (webExceptionDetails != null && !string.IsNullOrEmpty(webExceptionDetails.ResponseBody)) {
                        var message = webExceptionDetails.ResponseBody;
                        dynamic json = APIConnectorInterfaces.Helpers.Json.FromJson(message);

                        if (json != null) {

                            // The null-conditional chain gives null when error.message is missing,
                            // and string.Format renders that as an empty string between the
                            // quotes.
                            possibleValues.Add(
                                new PossibleParameterValue(
                                    CONSTS.ERROR_POPULATING_DROPDOWN,
                                    string.Format("Error populating dropdown: '{0}' - Try re-authenticating with the connector.", json.error?.message?.ToString())
                                )
                            );
                        }
                        else {
                            // The body was not parseable JSON, so a generic message is shown and
                            // the raw body is logged below.
                            possibleValues.Add(new PossibleParameterValue(
                                CONSTS.ERROR_POPULATING_DROPDOWN,
                                "Error populating dropdown: Try re-authenticating with the connector."));

                            base.Logger.Warn(this, webExceptionDetails.WebException, "Something went wrong with FromJson: " + message);
                        }
                    }
                    else {
                        // No web exception with a response body was found, so only ex.Message is
                        // logged.
                        possibleValues.Add(new PossibleParameterValue(
                            CONSTS.ERROR_POPULATING_DROPDOWN,
                            "Error populating dropdown: Try re-authenticating with the connector."));

                        base.Logger.Warn(this, ex, "Something went wrong: " + ex.Message);
                    }
                }
            }
            else {
                var noCredentials = GetMissingCredentialsDropdown();
                possibleValues.Add(noCredentials);
            }

            return possibleValues;
        }

        /// <summary>
        /// Attached to the shared helper in PopulateTableSet, so it runs before each request that
        /// helper sends, GETs from GetXml included.
        /// </summary>
        private void OnConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e) {
            // The content type must be this value even for requests without a body, otherwise a 415 will be thrown during the request
            // see https://developer.surveymonkey.com/api/v3/#using-request-and-response-headers
            e.WebRequest.ContentType = "application/json";
        }

        /// <summary>
        /// Entry point for a table request. Parameter values are taken into a snapshot first, a
        /// missing token either stops the request or is passed on to the auth check, and then the
        /// table name picks the writer.
        /// </summary>
        protected override void onRequestTable(RequestPackage r) {

            Inputs inputs = new Inputs();

            // The values are copied inside the callback, so the rest of this method reads only the
            // inputs snapshot and not the shared parameter fields.
            this.tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () => {
                inputs.surveyId = pSurveyId.CurrentValue;
                inputs.collectorId = pCollectorId.CurrentValue;
                inputs.access_token = _pOauthToken.access_token;
            });

            // A missing token matters only for tables that require the token parameter.
            // CanAuthenticate goes on to WriteAuthCheckTable, which reports "false" as a row
            // instead of throwing.
            if (string.IsNullOrEmpty(inputs.access_token) && tableSet.ContainsTableAndParameter(r.TableName, _pOauthToken)) {
                // This means the connector didn't have a refresh token
                this.HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");
                // Throw an error if the connector doesn't have a refresh token and the table we are requesting is not the CanAuth one.
                if (!r.TableName.EXT_AreSameLetters("CanAuthenticate", true)) {
                    throw new APIConnectorException("No refresh_token found for " + Name, this);
                }
            }

            // Matching is exact and case-sensitive here, while the token check above compares
            // CanAuthenticate by its own same-letters test.
            switch (r.TableName) {
                case "CanAuthenticate":
                    this.WriteAuthCheckTable(r, inputs.access_token);
                    break;
                case "GetUserDetails":
                    var urlUserDetails = API_URL_ROOT + "/users/me";
                    WriteSingleTable(urlUserDetails, r, inputs, "//DATA", SELS.SM_userDetails);
                    break;
                case "GetSurveyList":
                    var urlSurveyList = API_URL_ROOT + "/surveys";
                    // The include list asks the API for extra survey fields that are not in the
                    // default list response.
                    WriteLoopedTable(urlSurveyList, r, inputs, "//DATA/data", SELS.SM_surveyList, "language,title,analyze_url,date_created,date_modified,question_count,preview,response_count");
                    break;
                case "GetSurveyDetails":
                    var urlSurveyDetails = API_URL_ROOT + "/surveys/" + inputs.surveyId + "/details";
                    WriteLoopedTable(urlSurveyDetails, r, inputs, "//DATA", SELS.SM_surveyDetails);
                    break;
                case "GetSurveyDetailsAsXml":
                    var urlSurveyDetailsXml = API_URL_ROOT + "/surveys/" + inputs.surveyId + "/details";
                    // Fetched once without paging; the include list adds the extra survey fields
                    // to the raw XML.
                    WriteRawTable(urlSurveyDetailsXml, r, inputs, "language,title,analyze_url,date_created,date_modified");
                    break;
                case "GetRespondentList":
                    // Walks every page of the collector's bulk responses using the respondent
                    // selectors.
                    var urlRespondents = API_URL_ROOT + "/collectors/" + inputs.collectorId + "/responses/bulk";
                    WriteLoopedTable(urlRespondents, r, inputs, "//DATA/data", SELS.SM_respondents);
                    break;
                case "GetResponses":

                    // Survey details are read first so that question, choice and row ids in each
                    // response can be turned into their display text.
                    var urlSurveyDetailsForQuestionsAndSubQuestions = API_URL_ROOT + "/surveys/" + inputs.surveyId + "/details";

                    var xmlDocumentDetails = GetXml(urlSurveyDetailsForQuestionsAndSubQuestions, inputs.access_token, TrackingInfo.Table(r.TableName));
                    // Cancellation is checked after every request, so a cancel takes effect before
                    // the next page is fetched.
                    if (r.Progress.Cancelled) {
                        return;
                    }

                    // "//questions" matches question nodes anywhere in the document, so questions
                    // from every survey page land in one list.
                    var questionsFromSurvey = xmlDocumentDetails.SafeSelectNodes("//questions");

                    var questions = new List<RQuestion>();
                    foreach (XmlNode qxml in questionsFromSurvey) {
                        var questionId = qxml.GetString("id", false);
                        var questionFamily = qxml.GetString("family", false);
                        var questionText = qxml.GetString("headings/heading", false);

                        var question = new RQuestion(questionId, questionFamily, questionText);

                        var choices = qxml.SafeSelectNodes("answers/choices");
                        var rows = qxml.SafeSelectNodes("answers/rows");
                        var rows2 = rows;
                        // A question whose only row has empty text is treated as having no rows.
                        // For example, one row with text "" sets rows to null, so no answer rows
                        // are added and the rows cannot replace the choices.
                        if (rows2.Count() == 1 && rows2.Single()["text"].InnerText == "")
                            rows = null;
                        // When a question has no choices but does have rows, the rows stand in as
                        // its choices. If the rows were dropped just above, choices stays empty.
                        if (choices != null && choices.Count == 0 && rows != null)
                            choices = rows;
                        // Each choice becomes an RAnswerChoice; FindSubQuestion and FindAnswer
                        // below look up the answers recorded here.
                        foreach (XmlNode c in choices) {
                            question.AddAnswerChoice(new RAnswerChoice(c));
                        }
                        if (rows != null)
                            foreach (XmlNode r1 in rows) {
                                question.AddAnswerRow(new RAnswerRow(r1));
                            }
                        questions.Add(question);
                    }

                    // Counts answer rows across all pages, so the progress shows a running total.
                    var recordCount = 0;

                    // Starts at the first page; each page's links/next value replaces url until
                    // the link is missing or empty.
                    var url = API_URL_ROOT + "/surveys/" + inputs.surveyId + "/responses/bulk";
                    var page = 1;
                    while (url != null) {
                        // The post-increment tags the first request as page 1, the next as page 2,
                        // and so on.
                        var xmlDocument = GetXml(url, inputs.access_token, TrackingInfo.TableAndPage(r.TableName, page++));
                        if (r.Progress.Cancelled) {
                            return;
                        }

                        var dataNodes = xmlDocument.SafeSelectNodes("//DATA/data");

                        // A fresh table per page is written and then disposed. The column order
                        // here must match the object array added for each answer below.
                        using (var resultsDataTable = this.DataHelper.CreateEmptyDataTable("respondent_id", "question", "sub_question", "answer", "custom_variables", "metadata_contact_email", "metadata_contact_first_name", "metadata_contact_last_name", "total_time", "date_created", "date_modified", "href")) {

                            foreach (XmlNode response in dataNodes) {
                                var respondentId = response.GetString("id", false);

                                // Custom variables become one comma-separated value repeated on
                                // every answer row of this respondent.
                                var customVabriables = response.SelectSingleNode("custom_variables").GetCsvListOfChildNodes();
                                // GetMetadata returns an empty string when the contact node or the
                                // field is absent, so respondents without contact details still
                                // produce rows.
                                var email = GetMetadata(response.SelectSingleNode("metadata/contact"), "email/value");
                                var firstName = GetMetadata(response.SelectSingleNode("metadata/contact"), "first_name/value");
                                var lastName = GetMetadata(response.SelectSingleNode("metadata/contact"), "last_name/value");
                                var totalTime = response.GetString("total_time", false);
                                var dateCreated = response.GetString("date_created", false);
                                var dateModified = response.GetString("date_modified", false);
                                var href = response.GetString("href", false);

                                // One output row is produced per answer node. A response with no
                                // answers adds no rows, and a question answered with three choices
                                // adds three.
                                foreach (XmlNode question in response.SafeSelectNodes("pages/questions")) {
                                    var questionId = question.GetString("id", false);
                                    var answers = question.SafeSelectNodes("answers");
                                    foreach (XmlNode answer in answers) {
                                        var answer_choice = answer.GetString("choice_id", true);
                                        var row_id = answer.GetString("row_id", true);
                                        var text = answer.GetString("text", true);

                                        // Single needs exactly one question with this id in the
                                        // details fetched above.
                                        var q = questions.Single(q1 => q1.Id == questionId);
                                        // The choice id and row id together select the
                                        // sub-question text and the answer text or weight from the
                                        // question built earlier.
                                        var subQuestion = q.FindSubQuestion(answer_choice, row_id);
                                        var aChoice = q.FindAnswer(answer_choice, row_id, text);
                                        resultsDataTable.Rows.Add(new object[] {
                                respondentId,
                                q.Text,
                                subQuestion.Text,
                                aChoice.TextOrWeight,
                                customVabriables,
                                email,
                                firstName,
                                lastName,
                                totalTime,
                                dateCreated,
                                dateModified,
                                href });

                                        recordCount++;
                                    }
                                }
                            }

                            // Each page is written as soon as it is built, so output arrives page
                            // by page.
                            r.Write(resultsDataTable);
                        }

                        if (r.Progress.Cancelled) {
                            return;
                        }
                        // Reports the cumulative count, so after pages of 50 and 30 answer rows it
                        // shows 80.
                        r.Progress.Set(0, recordCount, "Downloaded " + recordCount + " rows");

                        // The next link is used as given; unlike WriteLoopedTable, no include list
                        // is added to it.
                        var nextNode = xmlDocument.SelectSingleNode("//DATA/links/next");

                        if (nextNode != null && !String.IsNullOrEmpty(nextNode.InnerText))
                            url = nextNode.InnerText;
                        else
                            url = null;
                    }

                    break;
                case "GetCollectorList":
                    var urlCollectorList = API_URL_ROOT + "/surveys/" + inputs.surveyId + "/collectors";
                    WriteLoopedTable(urlCollectorList, r, inputs, "//DATA/data", SELS.SM_collectors, "type,date_created,date_modified,response_count,status,url");
                    break;
                default:
                    // Any table name without a case above, declared or not, ends here.
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Writes a one-row check table. "true"/"NA" is written only when the user endpoint returns
        /// a non-empty id. A missing token, an empty id or any exception from the call gives
        /// "false" with a reason, so this method reports failures as a row instead of throwing.
        /// </summary>
        private void WriteAuthCheckTable(RequestPackage r, string access_token) {
            var dt = this.DataHelper.CreateEmptyDataTable("authenticated", "error_message");

            if (string.IsNullOrEmpty(access_token)) {
                dt.Rows.Add("false", "No access_token found.");
            }
            else {

                try {
                    var url = API_URL_ROOT + "/users/me?";

                    var userDetails = GetXml(url, access_token, TrackingInfo.Table(r.TableName));

                    // "//id" matches any id element in the converted document, not just the
                    // top-level one.
                    var resultId = userDetails.SelectSingleNode("//id");

                    if (resultId != null && !String.IsNullOrEmpty(resultId.InnerText)) {
                        dt.Rows.Add("true", "NA");
                    }
                    else {
                        dt.Rows.Add("false", "No user id returned");
                    }
                }
                catch (Exception ex) {
                    // The exception message becomes the error_message shown by the connection
                    // check.
                    dt.Rows.Add("false", ex.Message);
                }
            }

            r.WriteSingle(dt);
        }

        /// <summary>
        /// Makes a single request with no paging; the selector picks the nodes and the selector
        /// list maps them to columns.
        /// </summary>
        private void WriteSingleTable(string url, RequestPackage r, Inputs inputs, string nodeSelector, List<APIConnectorInterfaces.Tables_and_Data.Sels.Selector> sels) {
            IList<XmlNode> dataNodes = GetXml(url, inputs.access_token, TrackingInfo.Table(r.TableName)).SafeSelectNodes(nodeSelector);

            using (var dataTable = this.DataHelper.ConvertToDataTable(dataNodes, sels))
                r.WriteSingle(dataTable);
        }

        /// <summary>
        /// Adapts a table request to the general overload: rows go to r.Write, progress to
        /// r.Progress, and tracking is tagged with the table name and page.
        /// </summary>
        private void WriteLoopedTable(string url, RequestPackage r, Inputs inputs, string nodeSelector, List<APIConnectorInterfaces.Tables_and_Data.Sels.Selector> sels, string includeParameter = null) {
            WriteLoopedTable(url, r.Progress, dt => r.Write(dt), inputs.access_token, nodeSelector, sels, page => TrackingInfo.TableAndPage(r.TableName, page), includeParameter);
        }
        /// <summary>
        /// Requests url, writes the selected nodes of each page through tableWriter, then follows
        /// links/next until it is missing or empty. Cancellation is checked after each request and
        /// after each write. Progress shows a running row count.
        /// </summary>
        private void WriteLoopedTable(string url, IProgress progress, Action<DataTable> tableWriter, string access_token, string nodeSelector, List<APIConnectorInterfaces.Tables_and_Data.Sels.Selector> sels, Func<int, TrackingInfo> getTrackingInfo, string includeParameter = null) {

            int page = 0;
            int rows = 0;
            // For example, includeParameter "a,b" turns ".../surveys" into
            // ".../surveys?include=a,b" for the first request.
            if (includeParameter != null)
                url += "?include=" + includeParameter;
            string nextUrl = url;
            while (true) {
                page++;
                var response = GetXml(nextUrl, access_token, getTrackingInfo(page));

                if (progress.Cancelled) {
                    return;
                }

                var dataNodes = response.SafeSelectNodes(nodeSelector);
                // Row counts add up across pages for the progress message.
                rows += dataNodes.Count();

                using (var dataTable = this.DataHelper.ConvertToDataTable(dataNodes, sels)) {
                    tableWriter(dataTable);
                }

                if (progress.Cancelled) {
                    return;
                }

                progress.Set(0, rows, "Downloaded " + rows + " rows");

                // Searched anywhere in the document, so it matches the links element under the
                // DATA root.
                var nextNode = response.SelectSingleNode("//links/next");

                if (nextNode != null && !String.IsNullOrEmpty(nextNode.InnerText))
                    nextUrl = nextNode.InnerText;
                else
                    break;
                // Uses "&" because the next link is assumed to carry its own query, e.g.
                // "...?page=2" becomes "...?page=2&include=a,b".
                if (includeParameter != null)
                    nextUrl += "&include=" + includeParameter;
            }
        }

        /// <summary>
        /// Fetches a single document without paging and writes its full XML, DATA root included, as
        /// the raw result.
        /// </summary>
        private void WriteRawTable(string url, RequestPackage r, Inputs inputs, string includeParameter = null) {
            if (includeParameter != null)
                url += "?include=" + includeParameter;

            var xml = GetXml(url, inputs.access_token, TrackingInfo.Table(r.TableName));

            r.WriteRawXml(xml.OuterXml);
        }
        #endregion

        #region private methods

        /// <summary>
        /// The single path for API calls: wait on the throttler, send a GET with the token, read
        /// the body as a string and convert the JSON into XML under a DATA root element.
        /// </summary>
        private XmlDocument GetXml(string url, string accessToken, TrackingInfo trackingInfo = null) {

            _callThrottler.Wait();

            string result = _httpAPI.RequestWithAccessToken(eHTTPMethod.GET, url, accessToken, trackingInfo: trackingInfo).ReadString();

            // The DATA root is why the selectors elsewhere begin with "//DATA", such as
            // "//DATA/data" for list items.
            return DataHelper.ConvertJsonToXml(result, null, "DATA");
        }

        /// <summary>
        /// The partition key comes from a SHA-1 hash of the client id, so instances using the same
        /// client id share one throttler partition.
        /// </summary>
        private ICallThrottler CreateCallThrottler(string clientId) {
            string partitionKey = "throttler-" + APIConnectorInterfaces.Helpers.Util.Sha1HashNotSecure(clientId);

            var throttler = GetCallThrottler(partitionKey, 100);
            return throttler;
        }

        /// <summary>
        /// Returns the inner text of xPath under nodes, or an empty string when nodes is null or
        /// the path matches nothing.
        /// </summary>
        public string GetMetadata(XmlNode nodes, string xPath) {
            string metadataString = "";
            if (nodes?.SelectSingleNode(xPath) != null) {
                metadataString = nodes.SelectSingleNode(xPath)?.InnerText;
            }
            return metadataString;
        }

        #endregion

        /// <summary>
        /// For a DATE_COLS column, returns expressions that read the first ten characters as a date
        /// and the eight characters from position 12 as a time, skipping the separator at position
        /// 11, plus their combination as a timestamp. Other columns get null.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier) {
            if (DATE_COLS.Contains(columnName))
                return new[] {
                    GetAdditionalFieldsHelper.Timestamp("left(" + columnName + ", 10) & ' ' & mid(" + columnName + ", 12, 8)", "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date("left(" + columnName + ", 10)", "YYYY-MM-DD", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time("mid(" + columnName + ", 12, 8)", "hh:mm:ss", qualifier, columnName)
                };
            else
                return null;
        }

        /// <summary>
        /// Lists the OAuth URLs without duplicates and adds the API root if it is not already
        /// there; it needs _oauth2, which PopulateTableSet creates.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions() {
            var redirectUrls = _oauth2.GetOAuthUrls().Distinct().ToArray();

            return new SimpleRequiredPermissionsList(redirectUrls)
                .AddIfNotPresent(API_URL_ROOT);
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse() {
            return new List<UsefulLink>() { new UsefulLink("SurveyMonkey API Developer Terms", "https://www.surveymonkey.com/mp/policy/terms-of-use/", "") };
        }

        public override IEnumerable<UsefulLink> GetAPIChangeLog() {
            return UsefulLink.Single("Change Log", "https://developer.surveymonkey.com/api/v3/#change-log", "");
        }

        public override IEnumerable<UsefulLink> GetAPIDocs() {
            return UsefulLink.Single("API Docs", "https://developer.surveymonkey.com/api/v3/", "");
        }
        public override IEnumerable<UsefulLink> GetAPIStatusPage() {
            return UsefulLink.Single("API Status", "https://developer.surveymonkey.com/tools/api_status/", "");
        }

        /// <summary>
        /// The same list is used in the CanAuthenticate table notes built in PopulateTableSet.
        /// </summary>
        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList() {
            return UsefulLink.Single("https://www.surveymonkey.com/user/account/");
        }

        public override string GetRSSFeedForAPI() {
            return null;
        }

        public override ePriceBand GetPriceBand() {
            return ePriceBand.PREMIUM;
        }

        /// <summary>
        /// Answers only the GetItemsByProperty command for data ending in "_surveyId", returning
        /// survey id to title pairs; any other command or data returns null. The token comes from
        /// the connection properties instead of Settings.
        /// </summary>
        public object RunCommand(string qwcCommandID, NameValueCollection connectionProperties, string qwcCommandData) {
            if (qwcCommandID == "GetItemsByProperty") {
                // We should get a different qwcCommandData for the dropdown menu of each parameter in the connection string
                // All of the dropdown menus are of the form <x>_<y>. Where x is the table name - CanAuthenticate, GetSurveyList
                // and y is the parameter name - surveyId, collectorId, access_token etc.
                // We only want to respond if we get the command which is populating the surveyId list.
                // Unfortunatley this will not support linking the surveyId and collectorId mandatory parameters.

                if (qwcCommandData.EndsWith("_" + pSurveyId.Key)) {
                    // A missing property yields null, which GetSurveysForDropdownParameter treats
                    // as empty and answers with the missing-credentials entry.
                    var encryptedAccessToken = connectionProperties[WellKnownSettingsKeys.OAUTH2_ENCRYPTED_ACCESS_TOKEN];
                    var data = GetSurveysForDropdownParameter(encryptedAccessToken);

                    var values = new NameValueCollection();

                    foreach (var d in data) {
                        // Error entries travel as ordinary pairs keyed by
                        // ERROR_POPULATING_DROPDOWN. NameValueCollection joins values added under
                        // the same key with commas.
                        values.Add(d.Value, d.FriendlyName);
                    }
                    return values;
                }
            }

            return null;
        }

        #region inputs

        /// <summary>
        /// Snapshot of one request's parameter values and token, filled in onRequestTable and
        /// passed to the writers.
        /// </summary>
        private class Inputs {
            internal string surveyId;
            internal string collectorId;
            internal string access_token;
        }
        #endregion
    }
}
