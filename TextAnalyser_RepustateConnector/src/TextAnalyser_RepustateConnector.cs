/*
 * Analyses text through Repustate. PopulateTableSet hooks the shared HTTP helper for XML and form
 * posts, builds the parameters and keeps the text length rule in _textValidator. It then registers
 * eight tables, of which only Sentiment accepts batches. onRequestTable copies the validated
 * values and picks, per table, an API version, a method name, any extra form fields and an XPath.
 * Call then posts and parses the reply, and WriteTable converts the selected nodes into rows. A
 * batched Sentiment request instead validates each row's text, scores the rows one at a time with
 * progress and cancellation, and appends each row's keys to its answer node before writing one
 * table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace TextAnalyser_RepustateConnector
{
    /// <summary>
    /// Text analysis through the Repustate API. Each table posts the text to one method of the API, whose URL
    /// carries the API key, and reads the XML answer (&lt;repustate&gt; root, as the comments in SELS show) through
    /// its SELS list. Sentiment also takes batched requests: one call per row, each row's keys copied into its
    /// answer so the scores line up with the host's rows.
    /// </summary>
    public class TextAnalyser_RepustateConnector : APIConnectorBase
    {
        /// <summary>
        /// This is also the base of the permission pattern; Call appends the version, the encoded
        /// key and the method to it.
        /// </summary>
        private const string API_ROOT = "https://api.repustate.com/";
        /// <summary>
        /// The same 10000-character rule checks single texts through pText and batched texts
        /// through _textValidator.
        /// </summary>
        private const int MAX_TEXT_LENGTH = 10000;

        private ParameterSimple pApiKey;
        private ParameterSimple pText;
        private ParameterSimple pLanguage;
        private ParameterSimple pTopics;
        private ParameterSimple pNiche;

        private IHttpHelper _httpHelper;
        /// <summary>
        /// Kept as a field so that onRequestTable can apply the same length rule to each batched
        /// row's text. That text is read from the batch values rather than from pText.
        /// </summary>
        private IValidationRule _textValidator;

        public override string Name => "Garvovex Repustate Connector";

        public override string HelpUrl => ConvertHelpIdToURL("helpid:Repustate_connector");

        public override bool AutomaticallyAddOtherDataTable()
        {
            return false;
        }

        protected override void PopulateTableSet(TableSet ts)
        {
            _httpHelper = HostServices.GetHttpHelper();
            // Every request through the helper asks for XML and sends form data. This matches the
            // .xml method URLs and the XML parsing in Call.
            _httpHelper.ConfigureRequest += onConfigureRequest;

            pApiKey = new ParameterSimple("apiKey")
            {
                Label = "API Key",
                ParameterMode = eInputParameterMode.REQUIRED,
                Encrypted = true,
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.Password,
                Notes = "Please enter your Repustate API key.",
                IsConnectionParam = true
            };

            pText = new ParameterSimple("text")
            {
                Label = "Text",
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.LargeText,
                Notes = $"The text to analyse. Max {MAX_TEXT_LENGTH} characters."
            };
            _textValidator = new LengthValidationRule(MAX_TEXT_LENGTH);
            pText.AddValidationRule(_textValidator);

            pLanguage = new ParameterSimple("language")
            {
                Label = "Language",
                Type = eInputParameterType.String,
                DefaultValue = "en",
                InitialUIValue = "en",
                UiType = eParameterExUIType.DROP_DOWN,
                Notes = "The language of the text."
            }.SetPossibleValues(new PossibleParameterValue("en", "English"),
                    new PossibleParameterValue("ar", "Arabic"),
                    new PossibleParameterValue("zh", "Chinese"),
                    new PossibleParameterValue("nl", "Dutch"),
                    new PossibleParameterValue("fr", "French"),
                    new PossibleParameterValue("de", "German"),
                    new PossibleParameterValue("it", "Italian"),
                    new PossibleParameterValue("ja", "Japanese"),
                    new PossibleParameterValue("pt", "Portuguese"),
                    new PossibleParameterValue("ru", "Russian"),
                    new PossibleParameterValue("es", "Spanish"),
                    new PossibleParameterValue("tr", "Turkish"))
                .SetValidateAgainstPossibleVals();

            // This parameter is required only by SentimentByTopic, and its value is posted
            // unchanged as the "topics" field.
            pTopics = new ParameterSimple("topics")
            {
                Label = "Topics",
                Type = eInputParameterType.String,
                Notes = "Comma-separated list of the topics to score, e.g. food,service,price."
            };

            // This parameter is optional for Categories. When it is empty, no niche field is
            // posted at all.
            pNiche = new ParameterSimple("niche")
            {
                Label = "Niche",
                Type = eInputParameterType.String,
                Notes = "The industry whose categories the text is sorted into, e.g. hotel, restaurant, telecom."
            };

            ts.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .AsRequired(pApiKey)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));
            // Only Sentiment is declared to support batch requests, so only its case in
            // onRequestTable checks the request type.
            ts.AddTableDefinition("Sentiment").SetSupportBatchRequests().AsRequired(pApiKey, pText).AsOptional(pLanguage)
                .SetNotes("The sentiment score of the text, from -1 (negative) to 1 (positive).");
            ts.AddTableDefinition("SentimentChunked").AsRequired(pApiKey, pText).AsOptional(pLanguage)
                .SetNotes("The text split into chunks, each with its sentiment score.");
            ts.AddTableDefinition("SentimentByTopic").AsRequired(pApiKey, pText, pTopics).AsOptional(pLanguage)
                .SetNotes("The sentiment towards each of the topics.");
            ts.AddTableDefinition("Entities").AsRequired(pApiKey, pText).AsOptional(pLanguage)
                .SetNotes("The entities (people, places, organisations …) named in the text, with their classifications.");
            ts.AddTableDefinition("Themes").AsRequired(pApiKey, pText).AsOptional(pLanguage)
                .SetNotes("The themes of the text.");
            ts.AddTableDefinition("Categories").AsRequired(pApiKey, pText).AsOptional(pNiche, pLanguage)
                .SetNotes("The categories of the niche that the text speaks of, with their sentiment.");
            // Language takes no language parameter, and onRequestTable clears any copied value, so
            // no lang field is posted.
            ts.AddTableDefinition("Language").AsRequired(pApiKey, pText)
                .SetNotes("The language the text is written in.");
            ts.AddTableDefinition("PartOfSpeech").AsRequired(pApiKey, pText).AsOptional(pLanguage)
                .SetNotes("Each word of the text with its part of speech.");
        }

        private void onConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
        {
            e.WebRequest.Accept = "application/xml";
            e.WebRequest.ContentType = "application/x-www-form-urlencoded";
        }

        /// <summary>
        /// A per-request copy of the parameter values. Several methods modify it (text, language)
        /// without touching the shared parameters.
        /// </summary>
        private class Inputs
        {
            internal string apiKey;
            internal string text;
            internal string language;
            internal string topics;
            internal string niche;
        }

        /// <summary>
        /// One text of a batched request with the keys of its row.
        /// </summary>
        private class BatchArg
        {
            internal string text;
            internal string rowKey;
            internal string rowKey2;
            internal string rowKey3;
        }

        protected override void onRequestTable(RequestPackage r)
        {
            var i = new Inputs();
            // The values are read inside the callback, so each request copies exactly the values
            // just validated for it.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                i.apiKey = pApiKey.CurrentValue;
                i.text = pText.CurrentValue;
                i.language = pLanguage.CurrentValue;
                i.topics = pTopics.CurrentValue;
                i.niche = pNiche.CurrentValue;
            });

            switch (r.TableName)
            {
                case "CanAuthenticate":
                    WriteAuthCheckTable(r, i);
                    break;
                case "Sentiment":
                    // A batched request carries many rows of values rather than the single pText
                    // value that the else branch scores.
                    if (r.AdditionalRequestInfo.RequestType == eRequestType.BatchedRequest)
                    {
                        var rows = r.AdditionalRequestInfo.ConvertBatchedArgsToList(vals =>
                        {
                            // This applies the pText length rule, with the parameter's key and
                            // label, to each batched text, since those texts come from the batch
                            // values.
                            _textValidator.Run(pText.Key, vals[pText.Key], pText.Label);
                            return new BatchArg
                            {
                                text = vals[pText.Key],
                                rowKey = vals[CONSTS.ReservedParameterNames.rowKey],
                                rowKey2 = vals[CONSTS.ReservedParameterNames.rowKey2],
                                rowKey3 = vals[CONSTS.ReservedParameterNames.rowKey3]
                            };
                        });
                        WriteSentimentBatched(r, i, rows);
                    }
                    else
                    {
                        // The /repustate root of the single reply becomes the one row.
                        WriteTable(r, i, "v4", "score", null, "/repustate", SELS.SENTIMENT);
                    }
                    break;
                case "SentimentChunked":
                    WriteTable(r, i, "v4", "chunk", null, "//*[chunk]", SELS.SENTIMENTCHUNKED);
                    break;
                case "SentimentByTopic":
                    // The topics value is posted as an extra field, and rows are the elements that
                    // have both topic and score children.
                    WriteTable(r, i, "v4", "topic", new Dictionary<string, string> { ["topics"] = i.topics }, "//*[topic and score]", SELS.SENTIMENTBYTOPIC);
                    break;
                case "Entities":
                    // Rows are the elements that have a title child, at any depth.
                    WriteTable(r, i, "v4", "entities", null, "//*[title]", SELS.ENTITIES);
                    break;
                case "Themes":
                    WriteTable(r, i, "v4", "themes", null, "//theme", SELS.THEMES);
                    break;
                case "Categories":
                    // A niche field is sent only when a niche is given. The rows are again the
                    // elements with a chunk child.
                    WriteTable(r, i, "v4", "categorize", string.IsNullOrEmpty(i.niche) ? null : new Dictionary<string, string> { ["niche"] = i.niche }, "//*[chunk]", SELS.CATEGORIES);
                    break;
                case "Language":
                    // Clearing the language makes Call post only the text to the v3 lang_detect
                    // method.
                    i.language = null;
                    WriteTable(r, i, "v3", "lang_detect", null, "/repustate", SELS.LANGUAGE);
                    break;
                case "PartOfSpeech":
                    // Uses the v3 method; each item under a POS element becomes one row.
                    WriteTable(r, i, "v3", "part_of_speech", null, "//POS/item", SELS.PARTOFSPEECH);
                    break;
                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// One row: "true" and "NA" when the sentiment of a sample text is given, else "false" and the message.
        /// </summary>
        private void WriteAuthCheckTable(RequestPackage r, Inputs i)
        {
            using (var dt = new DataTable())
            {
                dt.Columns.Add("authenticated");
                dt.Columns.Add("error_message");
                try
                {
                    // Scores a fixed sample text with the v4 score method. Any language the user
                    // set is still posted.
                    i.text = "Test authentication";
                    Call(r, i, "v4", "score", null);
                    dt.Rows.Add("true", "NA");
                }
                catch (Exception e)
                {
                    // When FindAndParseWebException returns details, their summary, joined with ",
                    // ", is written in place of e.Message.
                    var wed = WebExceptionDetails.FindAndParseWebException(e);
                    dt.Rows.Add("false", wed == null ? e.Message : wed.GetAsSummaryString(", ", false));
                }
                r.WriteSingle(dt);
            }
        }

        private void WriteTable(RequestPackage r, Inputs i, string version, string method, IDictionary<string, string> extraFields, string nodeSelector, IList<Selector> selectors)
        {
            var nodes = Call(r, i, version, method, extraFields).SafeSelectNodes(nodeSelector);
            using (var dt = DataHelper.ConvertToDataTable(nodes, selectors))
            {
                r.WriteSingle(dt);
            }
        }

        /// <summary>
        /// Scores each row's text and writes the answers as one table, each answer carrying its row's keys.
        /// </summary>
        private void WriteSentimentBatched(RequestPackage r, Inputs i, List<BatchArg> rows)
        {
            // Rows are called one after another on the same Inputs, with only the text swapped.
            // Cancelling returns before anything is written, so the answers gathered so far are
            // dropped.
            var answers = new List<XmlNode>();
            foreach (var row in rows)
            {
                if (r.Progress.Cancelled) return;
                i.text = row.text;
                // Each reply is its own document. The row keys are appended under its /repustate
                // root so that SELS.SentimentWithRowKeys can read them beside the score.
                var answer = Call(r, i, "v4", "score", null).SelectSingleNode("/repustate");
                AddChild(answer, CONSTS.ReservedParameterNames.rowKey, row.rowKey);
                AddChild(answer, CONSTS.ReservedParameterNames.rowKey2, row.rowKey2);
                AddChild(answer, CONSTS.ReservedParameterNames.rowKey3, row.rowKey3);
                answers.Add(answer);
                // Reports the total and the number done; after the 3rd of 10 rows the message is
                // "Scored 3 of 10 texts".
                r.Progress.Set(rows.Count, answers.Count, $"Scored {answers.Count} of {rows.Count} texts");
            }
            using (var dt = DataHelper.ConvertToDataTable(answers, SELS.SentimentWithRowKeys))
            {
                r.WriteSingle(dt);
            }
        }

        private static void AddChild(XmlNode node, string name, string value)
        {
            // The element is created by the node's own XmlDocument, because AppendChild throws for
            // a node that belongs to another document.
            var child = node.OwnerDocument.CreateElement(name);
            // A null row key becomes an empty element rather than being left out.
            child.InnerText = value ?? "";
            node.AppendChild(child);
        }

        /// <summary>
        /// Posts the text (and the method's other fields) to API_ROOT/{version}/{key}/{method}.xml. A Repustate
        /// refusal comes back as an HTTP error whose body names the reason; it reaches the caller as a WebException.
        /// </summary>
        private XmlDocument Call(RequestPackage r, Inputs i, string version, string method, IDictionary<string, string> extraFields)
        {
            // The text field is always posted. lang is added only when set. Extra fields are
            // applied last and overwrite any field of the same name.
            var fields = new Dictionary<string, string> { ["text"] = i.text };
            if (!string.IsNullOrEmpty(i.language)) fields["lang"] = i.language;
            if (extraFields != null)
            {
                foreach (var field in extraFields) fields[field.Key] = field.Value;
            }

            // The key is URL-encoded as a path segment; for example, v4 with score gives API_ROOT,
            // then "v4/", the encoded key and "/score.xml".
            var url = $"{API_ROOT}{version}/{Web.UrlEncode(i.apiKey)}/{method}.xml";
            var start = DateTime.Now;
            string response = _httpHelper.Post(url, Web.GetHttpPostString(fields));
            TrackAPICall(start, TrackingInfo.Table(r.TableName));

            var doc = Xml.CreateSafeXmlDocument();
            // The reply is parsed as XML; a body that is not XML makes LoadXml throw.
            doc.LoadXml(response);
            return doc;
        }

        public override IRequiredPermissions GetRequiredPermissions()
        {
            // The trailing * covers every URL under API_ROOT, because the version, key and method
            // are all part of the path.
            return new SimpleRequiredPermissionsList(API_ROOT + "*");
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("API Docs", "https://www.repustate.com/docs/", "");
        }

        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.Free;
        }

        public override string LefAttributeName => "TEXTANALYSER";
    }
}
