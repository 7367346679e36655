/*
 * Exposes a survey platform's REST API as four tables: an authentication check, surveys, questions
 * and survey responses. PopulateTableSet defines the parameters and tables once and hooks a
 * request-configuration handler onto the shared HTTP helper. Each onRequestTable call copies the
 * current parameter values into a private Inputs object and dispatches on the table name. Surveys
 * and questions are read page by page from JSON. Responses go through an asynchronous export:
 * start the job, poll until it is complete, download a zip and stream the CSV inside it to the
 * table writer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using CONSTS = APIConnectorInterfaces.CONSTS;

namespace QualtricsConnector
{
    /// <summary>
    /// Holds the result part of an export status reply: the progress fraction, the status text, the
    /// progressId used for polling and the fileId that names the finished download.
    /// </summary>
    internal class Result
    {
        public double percentComplete;
        public string status;
        public string progressId;
        public string fileId;
    }

    /// <summary>
    /// Holds the meta part of the same reply; only the HTTP status text is mapped.
    /// </summary>
    internal class Meta
    {
        public String httpStatus;
    }

    /// <summary>
    /// Shape into which both the create-export reply and each poll reply are deserialised in
    /// WriteResponses.
    /// </summary>
    internal class CheckExportStatusResponse
    {
        public Result result;
        public Meta meta;
    }

    /// <summary>
    /// These parameter fields are set in PopulateTableSet and read only inside the validation
    /// callback in onRequestTable, which copies their values into an Inputs object.
    /// </summary>
    public class QualtricsConnector : APIConnectorBase
    {
        /// <summary>
        /// Upper bound, in minutes of stopwatch time since polling began, on how long
        /// WriteResponses waits for an export to become complete.
        /// </summary>
        private const int MAX_MINUTE_WAIT = 10;
        private ParameterSimple pApiToken;
        private ParameterSimple pBaseUrl;
        private ParameterSimple pSurveyId;

        private ParameterSimple pRecordedStartDate;
        private ParameterSimple pRecordedEndDate;
        private ParameterSimple pMaxResults;
        private ParameterSimple pUseLabels;
        private ParameterSimple pCsvHeaderRow;

        /// <summary>
        /// Shared helper for every HTTP call; onConfigureRequest is attached to it once, when the
        /// table set is populated.
        /// </summary>
        private IHttpHelper _httpHelper;

        public override string APIVersion => "v3";

        public override string HelpUrl => APIConnectorBase.ConvertHelpIdToURL("helpid:Qualtrics_connector");

        public override string Name => "Garvovex Qualtrics Connector";

        protected override void PopulateTableSet(TableSet ts)
        {
            // The handler must be attached before any request is made, so that the token header
            // and content type are set on requests that carry a State.
            _httpHelper = HostServices.GetHttpHelper();
            _httpHelper.ConfigureRequest += onConfigureRequest;

            pApiToken = new ParameterSimple("apiToken")
            {
                Label = "API Token",
                ParameterMode = eInputParameterMode.Mandatory,
                Encrypted = true,
                Type = eInputParameterType.String,
                UiType = APIConnectorInterfaces.Tables_and_Data.Parameters.eParameterExUIType.Password,
                Notes = "See " + buildLink($"https://api.qualtrics.com/docs/api-key-authentication#section-how-to-find-your-apiToken",
                    "this page", !HostServices.Environment.IsRunningIntegratedInSense) + " on how to find your apiToken.",
                IsConnectionParam = true,
            };

            pBaseUrl = new ParameterSimple("baseUrl")
            {
                Label = "Qualtrics base url",
                ParameterMode = eInputParameterMode.Mandatory,
                Type = eInputParameterType.String,
                Notes = "See " + buildLink($"https://api.qualtrics.com/docs/base-url-and-datacenter-ids",
                    "this page", !HostServices.Environment.IsRunningIntegratedInSense) + " on how to find your base url.",
                IsConnectionParam = true
            }.AddValidationRule(new HttpHttpsValidationRule(true))
                .AddValidationRule(new BlockLocalhostUrlValidationRule(true));

            pSurveyId = new ParameterSimple("surveyId")
            {
                Label = "Survey ID",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
                Notes = "Use the id from Surveys table."
            };
            // Accepts "SV_" followed by 11 to 15 ASCII letters or digits, so a value such as
            // "SV_abc" with only three characters after the prefix is rejected.
            pSurveyId.AddValidationRule(new RegexValidationRule(@"^SV_[0-9a-zA-Z]{11,15}$",
                $"{pSurveyId.Label} must match the following format ^SV_[0-9a-zA-Z]{{11,15}}$"));

            pRecordedStartDate = new ParameterSimple("recordedStartDate")
            {
                OldKeys = new string[]
                {
                    "startDate" // old key name
                },
                Label = "Recorded Start",
                Notes = "use yyyy-MM-dd, yyyy-MM-dd HH:mm:ss or yyyy-MM-ddThh:mm:ssZ",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
            };

            // Runs the same parser that BuildJson later uses, so any value that passes validation
            // will also convert when the request body is built. A FormatException becomes an
            // invalid-parameter error keyed to this parameter. Empty input returns null and
            // passes.
            pRecordedStartDate.AddValidationRule(new CustomValidationRule(str =>
            {
                try
                {
                    ParseDateToIso8601(str);
                }
                catch (Exception e)
                {
                    throw new APIConnectorInvalidParameterException(e.Message, e.Message, pRecordedStartDate.Key, this);
                }
            }, "Is parsable using yyyy-MM-dd, yyyy-MM-dd HH:mm:ss or yyyy-MM-ddThh:mm:ssZ"));

            pRecordedEndDate = new ParameterSimple("recordedEndDate")
            {
                OldKeys = new string[]
                {
                    "endDate" // old key name
                },
                Label = "Recorded End",
                Notes = "use yyyy-MM-dd, yyyy-MM-dd HH:mm:ss or yyyy-MM-ddThh:mm:ssZ",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
            };

            // Same check as the start date, with the error reported against the end-date key.
            pRecordedEndDate.AddValidationRule((new CustomValidationRule(str =>
            {
                try
                {
                    ParseDateToIso8601(str);
                }
                catch (Exception e)
                {
                    throw new APIConnectorInvalidParameterException(e.Message, e.Message, pRecordedEndDate.Key, this);
                }
            }, "Is parsable using yyyy-MM-dd, yyyy-MM-dd HH:mm:ss or yyyy-MM-ddThh:mm:ssZ")));

            // Left empty, CurrentValueAsInt gives null and BuildJson sends no limit, so every
            // response is exported.
            pMaxResults = new ParameterSimple("maxResults")
            {
                Label = "Max Results",
                Notes = "Maximum number of responses exported. Leave empty for all responses.",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.Int,
                Minimum = 1
            };

            pUseLabels = new ParameterSimple("useLabels")
            {
                Label = "Use Labels",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.Bool,
                Notes = "Instead of exporting the recode value for the answer choice, export the text of the answer choice. See " + buildLink(
                    "https://www.qualtrics.com/support/survey-platform/survey-module/question-options/recode-values/",
                    "this page", !HostServices.Environment.IsRunningIntegratedInSense)
            };
            
            // Selects which of the first three CSV rows serves as the column header. Both the
            // default and the initial value come from defaultCsvHeaderRow.
            pCsvHeaderRow = new ParameterSimple("csvHeaderRow")
            {
                Label = "CSV header",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.Dropdown,
                DefaultValue = defaultCsvHeaderRow.ToString(),
                InitialUIValue = defaultCsvHeaderRow.ToString(),
                Notes = "Choose what header you want to use from the exported CSV file.",
            };

            // Restricts input to "1", "2" or "3" and rejects anything else during validation.
            pCsvHeaderRow.SetPossibleValues(new string[] {"1", "2", "3"}).SetValidateAgainstPossibleVals();

            // The host reads the authenticated column and treats "true" as success; error_message
            // carries the reason on failure.
            ts.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .AsRequired(pApiToken, pBaseUrl)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

            ts.AddTableDefinition("Surveys")
                .AsRequired(pApiToken, pBaseUrl)
                .SetNotes("Returns all surveys available to the user.");
            ts.AddTableDefinition("Questions")
                .AsRequired(pApiToken, pBaseUrl, pSurveyId)
                .SetNotes("Returns questions for a survey.");
            ts.AddTableDefinition("Responses")
                .AsRequired(pApiToken, pBaseUrl, pSurveyId)
                .AsOptional(pCsvHeaderRow, pRecordedStartDate, pRecordedEndDate, pUseLabels, pMaxResults)
                .SetNotes("Returns responses for a survey.");
        }

        /// <summary>
        /// Fires before each configured request. The token header is added only when the request
        /// state is a State, while the JSON content type is set on every request that raises the
        /// event.
        /// </summary>
        private void onConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
        {
            /* Note that this event is fired only for the call to MakeRequest(), and not to methods such as Get().
             * See the docs for more details..*/
            State state = e.State as State;
            if (state != null) {
                e.WebRequest.Headers.Add("X-API-TOKEN", state.GetApiToken());
            }
            e.WebRequest.ContentType = "application/json";
        }

        protected override void onRequestTable(RequestPackage r)
        {
            // A fresh Inputs object per request, so the later steps read a snapshot of the values
            // rather than the shared parameter objects.
            var i = new Inputs();
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                i.apiToken = pApiToken.CurrentValue;
                i.baseUrl = pBaseUrl.CurrentValue;
                i.surveyId = pSurveyId.CurrentValue;

                i.recordedStartDate = pRecordedStartDate.CurrentValue;
                i.recordedEndDate = pRecordedEndDate.CurrentValue;
                i.maxResults = pMaxResults.CurrentValueAsInt();
                i.useLabels = pUseLabels.CurrentValueAsBool();
                // Falls back to defaultCsvHeaderRow (1) when no header row is chosen.
                i.csvHeaderRow = pCsvHeaderRow.CurrentValueAsInt(defaultCsvHeaderRow);
            });

            switch (r.TableName)
            {
                case "CanAuthenticate":
                {
                    // The whoami endpoint is used only to check whether the token and base url are
                    // accepted.
                    String url = $"{i.baseUrl}/API/{APIVersion}/whoami";
                    WriteAuthCheckTable(url, i, r);
                    break;
                }
                case "Surveys":
                {
                    String url = $"{i.baseUrl}/API/{APIVersion}/surveys";
                    WriteLoopedTable(url, i, r, "//result/elements", SELS.Surveys);
                    break;
                }
                case "Questions":
                {
                    String url = $"{i.baseUrl}/API/{APIVersion}/survey-definitions/{i.surveyId}/questions";
                    WriteLoopedTable(url, i, r, "//result/elements", SELS.Questions);
                    break;
                }
                case "Responses":
                {
                    // Responses come from the export endpoints in CSV form rather than from a
                    // paged list, so they take a separate path.
                    WriteResponses(i, r, "csv");
                    break;
                }
                default:
                    // Any table name not defined in PopulateTableSet ends up here.
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Null or empty input gives null, which BuildJson avoids by checking first. With
        /// AdjustToUniversal, a value carrying a zone is converted to UTC, while one without a zone
        /// is kept as written. For example "2021-03-05" becomes "2021-03-05T00:00:00Z". Unparsable
        /// text throws a FormatException that names the accepted formats.
        /// </summary>
        public static string ParseDateToIso8601(string date)
        {
            if (string.IsNullOrEmpty(date))
            {
                return null;
            }

            if (DateTime.TryParse(date, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal, out var validDate))
            {
                return validDate.ToString($"yyyy-MM-ddTHH:mm:ssZ");
            }
            throw new FormatException($"Cannot parse {date} - please use format {VALID_DATE_FORMAT}.");
        }

        /// <summary>
        /// Starts the export with a POST, then polls the progress URL built from the returned
        /// progressId. Polling stops on "failed", which throws, on "complete" with a fileId, which
        /// downloads the file, on cancellation, or after MAX_MINUTE_WAIT minutes, which throws.
        /// </summary>
        private void WriteResponses(Inputs i, RequestPackage r, string responseFormat)
        {
            var postData = BuildJson(i, r, responseFormat);
            string url = $"{i.baseUrl}/API/{APIVersion}/surveys/{i.surveyId}/export-responses";
            // The State carries the token through to onConfigureRequest for each call made with
            // it.
            var state = new State(i.apiToken);
            var jsonResult = TrackAPICall(() => _httpHelper.Post(url, postData, state), TrackingInfo.Operation("CreateExport"));
            var status = APIConnectorInterfaces.Helpers.Json.FromJson<CheckExportStatusResponse>(jsonResult);
            // Reports progress out of 100; for example, 42.7 percent is shown as bar value 42 and
            // as the text "43", because the cast truncates while Math.Round rounds.
            r.Progress.Set(100, (int) status.result.percentComplete, $"percent completed: {Math.Round(status.result.percentComplete)}");

            String processId = status.result.progressId;
            int checkCounter = 0;
            var stopWatch = Stopwatch.StartNew();

            while (!r.Progress.Cancelled)
            {
                checkCounter++;
                jsonResult = TrackAPICall(() => _httpHelper.Get($"{url}/{processId}", state), TrackingInfo.Operation("CheckExportProgress"));
                status = APIConnectorInterfaces.Helpers.Json.FromJson<CheckExportStatusResponse>(jsonResult);
                r.Progress.Set(100, (int) status.result.percentComplete, $"percent completed: {Math.Round(status.result.percentComplete)}");
                if (status.result.status == "failed")
                {
                    throw new APIConnectorException($"{status.result.status}, try this request again", this);
                }
                if (status.result.status == "complete")
                {
                    string fileId = status.result.fileId;
                    if (!String.IsNullOrEmpty(fileId))
                    {
                        // Taken before the download so that the tracking call below measures the
                        // download and parse time.
                        var startTime = DateTime.Now;
                        //download zip archive
                        using (Stream csvStream = _httpHelper.MakeRequest(eHTTPMethod.GET, $"{url}/{fileId}/file", null, state, null)
                            .Response.GetResponseStream())
                        {
                            //read the csv file from the archive
                            using (ZipArchive archive = new ZipArchive(csvStream))
                            {
                                // Only the first entry of the archive is read; the export is
                                // expected to hold a single CSV.
                                using (Stream s = archive.Entries[0].Open())
                                {
                                    // Streams rows straight from the zip entry to the table
                                    // writer, with csvHeaderRow choosing which row names the
                                    // columns.
                                    new StreamedCsvReportParser().WriteReport(r.TableWriter, r.Progress, s, i.csvHeaderRow);
                                }
                            }
                        }

                        TrackAPICall(startTime, TrackingInfo.Table(r.TableName));
                        break;
                    }
                }
                else
                {
                    // Only reached for statuses other than complete and failed, so the timeout
                    // covers in-progress exports only.
                    if (stopWatch.Elapsed.TotalMinutes > MAX_MINUTE_WAIT)
                    {
                        throw new APIConnectorException($"Aborting report after {MAX_MINUTE_WAIT} minutes. state=={status.result}", this);
                    }
                    Logger.Trace(this,
                        $"Waiting for {MAX_MINUTE_WAIT}s after receiving following response when checking report: {jsonResult}");

                    // The first four checks pause for 1 s each; from the fifth check on, the pause
                    // is 5 s. With MAX_MINUTE_WAIT at 10, that comes to about 120 checks before
                    // the timeout.
                    int waitTimeMillis = 5000;
                    if (checkCounter < 5)
                    {
                        waitTimeMillis = 1000;
                    }
                    Thread.Sleep(waitTimeMillis);
                }
            }
        }

        /// <summary>
        /// Each page's JSON is converted to XML, the nodes under nodeSelector become rows through
        /// the given selectors, and the next request goes to the absolute URL found in
        /// result/nextPage. The loop ends when that node is missing or empty, or when the request
        /// is cancelled.
        /// </summary>
        private void WriteLoopedTable(string url, Inputs i, RequestPackage r, string nodeSelector, List<Selector> selectors)
        {
            var pageNo = 0;
            while (!r.Progress.Cancelled)
            {
                pageNo++;
                //while next page
                var data = TrackAPICall(() =>
                {
                    var state = new State(i.apiToken);
                    return _httpHelper.Get(url, state);
                }, TrackingInfo.TableAndPage(r.TableName, pageNo));

                // The converted document is rooted at DATA, which is why the next-page lookup
                // below starts with //DATA.
                XmlDocument doc = DataHelper.ConvertJsonToXml(data, null);
                IList<XmlNode> convertedData = doc.SafeSelectNodes(nodeSelector);

                using (var dataTable = DataHelper.ConvertToDataTable(convertedData, selectors))
                {
                    r.Write(dataTable);

                    // Logs the running page count after each page is written.
                    Logger.Trace(this, $"{r.TableName} wrote {pageNo} pages.");
                }

                var nextPageNode = doc.SelectSingleNode("//DATA/result/nextPage");
                if (nextPageNode == null || string.IsNullOrEmpty(nextPageNode.InnerText))
                {
                    break;
                }

                // The nextPage value is a full URL that replaces the original, so any query state
                // the server needs travels inside it.
                url = nextPageNode.InnerText;
            }
        }

        /// <summary>
        /// Always writes exactly one row. It contains "true" and "NA" on success, or "false" and an
        /// error text on any exception, so a failed login produces a result row instead of an
        /// error.
        /// </summary>
        private void WriteAuthCheckTable(string url, Inputs i, RequestPackage r)
        {
            using (var table = new DataTable())
            {
                table.Columns.Add("authenticated");
                table.Columns.Add("error_message");
                try
                {
                    var state = new State(i.apiToken);
                    TrackAPICall(() => _httpHelper.Get(url, state), TrackingInfo.Table(r.TableName));
                    table.Rows.Add(new object[] { "true", "NA" });
                }
                catch (Exception e)
                {
                    var webException = WebExceptionDetails.FindAndParseWebException(e);
                    if (webException != null)
                    {
                        // The error body is JSON; its meta/error/errorMessage text becomes the
                        // message, or null if that path is absent.
                        var doc = DataHelper.ConvertJsonToXml(webException.ResponseBody, null);
                        table.Rows.Add(new object[] { "false", doc.SelectSingleNode("//DATA/meta/error/errorMessage")?.InnerText});
                    }
                    else
                    {
                        table.Rows.Add(new object[] { "false", e.Message });
                    }
                }
                r.WriteSingle(table);
            }
        }

        /// <summary>
        /// Builds the export request body. Format, compression, no breakout sets, useLabels sent as
        /// "true" or "false", and ";" for embedded newlines are always included. limit, startDate
        /// and endDate are added only when they have values.
        /// </summary>
        private string BuildJson(Inputs i, RequestPackage r, string responseFormat)
        {
            var postData = new Dictionary<String, Object>
            {
                {"format", responseFormat},
                {"compress", true},
                {"breakoutSets", false},
                {"useLabels", i.useLabels.ToString().ToLower()}, 
                {"newlineReplacement", ";"}
            };

            // The connector in sense preview is limited in how many rows it shows at once,
            // so setting the preview limit to this value here will avoid to fetch more rows than what
            // is always needed to show preview.
            //
            // See: https://api.qualtrics.com/reference/exportResponsesAsync-1
            var previewLimit =
                (r.Environment == eEnvironment.Preview &&
                 HostServices.Environment.IsRunningIntegratedInSense &&
                 i.maxResults > CONSTS.SENSE_PREVIEW_ROW_LIMIT) ?
                    (int?)CONSTS.SENSE_PREVIEW_ROW_LIMIT :
                    i.maxResults;

            if (previewLimit != null)
            {
                postData["limit"] = previewLimit;
            }

            if (!string.IsNullOrEmpty(i.recordedStartDate))
            {
                postData["startDate"] = ParseDateToIso8601(i.recordedStartDate);
            }

            if (!string.IsNullOrEmpty(i.recordedEndDate))
            {
                postData["endDate"] = ParseDateToIso8601(i.recordedEndDate);
            }

            return APIConnectorInterfaces.Helpers.Json.ToJson(postData);
        }

        public override IRequiredPermissions GetRequiredPermissions()
        {
            var url = Settings.GetSetting("baseUrl", "YOUR-BASE-URL").ToString();
            if (!url.EndsWith("/"))
            {
                url += "/";
            }

            url += "*";
            return new SimpleRequiredPermissionsList(
                url
            );
        }

        /// <summary>
        /// Column names, in plain, bracketed and camel-case spellings, that GetAdditionalFields
        /// treats as timestamps.
        /// </summary>
        private static readonly IList<string> DATE_COLS= new List<string>
        {
            "StartDate",
            "EndDate",
            "RecordedDate",
            "[Start Date]", "[End Date]", "[Recorded Date]",
            "startDate",
            "endDate",
            "recordedDate",
            "creationDate",
            "lastModified"
        };

        private static string RemoveBrackets(string columnName)
        {
            columnName = columnName.Replace("[", "");
            columnName = columnName.Replace("]", "");
            return columnName;
        }

        private static string RemoveWhitespace(string columnName)
        {
            columnName = columnName.Replace(" ", "");
            return columnName;
        }

        /// <summary>
        /// For a listed column, returns three derived fields named from the column with brackets
        /// and spaces removed, so "[Start Date]" gives "StartDate". From "2021-03-05T10:20:30Z",
        /// the full timestamp is kept, left(...,10) yields "2021-03-05" and mid(...,12,8) yields
        /// "10:20:30". Unlisted columns get null.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            if (DATE_COLS.Contains(columnName))
            {
                var safeColumnName = RemoveWhitespace(RemoveBrackets(columnName));
                return new[]
                {
                    GetAdditionalFieldsHelper.Timestamp(columnName, "YYYY-MM-DD hh:mm:ss", qualifier, safeColumnName),
                    GetAdditionalFieldsHelper.Date($"left({columnName}, 10)", "YYYY-MM-DD", qualifier, safeColumnName),
                    GetAdditionalFieldsHelper.Time($"mid({columnName}, 12, 8)", "hh:mm:ss", qualifier, safeColumnName),
                };
            }
            return null;
        }

        /// <summary>
        /// Shared default for the header-row dropdown and for CurrentValueAsInt in onRequestTable.
        /// </summary>
        private static readonly int defaultCsvHeaderRow = 1;

        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
            return base.GetAPIChangeLog();
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("API Documentation", "https://api.qualtrics.com/", "");
        }

        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single("API Status", "https://www.qualtrics.com/status/", "");
        }

        /// <summary>
        /// An empty string is returned, so no feed is offered.
        /// </summary>
        public override string GetRSSFeedForAPI()
        {
            return "";
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("TERMS AND CONDITIONS - Qualtrics API", "https://www.qualtrics.com/terms-of-service/", "");

        }
        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.Exclusive;
        }

        /// <summary>
        /// Per-request copy of parameter values. maxResults is nullable so that "no limit" can be
        /// told apart from a number.
        /// </summary>
        private class Inputs
        {
            internal string apiToken;
            internal string baseUrl;
            internal string surveyId;

            internal string recordedStartDate;
            internal string recordedEndDate;
            internal int? maxResults;
            internal int csvHeaderRow;
            internal bool useLabels;
        }

        /// <summary>
        /// Passed as the request state so that onConfigureRequest can recognise connector requests
        /// and read the token.
        /// </summary>
        internal class State
        {
            private readonly string _apiToken;

            public State(String apiToken)
            {
                _apiToken = apiToken;
            }

            public string GetApiToken()
            {
                return _apiToken;
            }
        }

        /// <summary>
        /// Quoted in ParseDateToIso8601's error message, so it should match the formats the
        /// parameter notes describe.
        /// </summary>
        private const string VALID_DATE_FORMAT = "yyyy-MM-dd, yyyy-MM-dd HH:mm:ss or yyyy-MM-ddThh:mm:ssZ";
    }

    /// <summary>
    /// Column selectors for the paged tables. Each XPath is evaluated relative to an element
    /// matched by //result/elements.
    /// </summary>
    internal class SELS
    {
        internal static List<Selector> Surveys = new List<Selector>()
        {
            new SelectorXPath("id"),
            new SelectorXPath("name"),
            new SelectorXPath("ownerId"),
            new SelectorXPath("lastModified"),
            new SelectorXPath("creationDate"),
            new SelectorXPath("isActive")
            {
                Type = eDataType.Boolean
            }
        };

        internal static List<Selector> Questions = new List<Selector>()
        {
            new SelectorXPath("QuestionID"),
            new SelectorXPath("QuestionText"),
        };

    }
}
