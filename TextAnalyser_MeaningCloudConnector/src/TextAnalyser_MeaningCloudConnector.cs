/*
 * Scores the sentiment of one text through MeaningCloud. PopulateTableSet fetches the shared HTTP
 * helper, hooks it so requests send form data and ask for JSON, builds the key, text and language
 * parameters, and declares a connection-check table and four sentiment tables. For each request,
 * onRequestTable copies the validated values into an Inputs object and hands them to
 * WriteAuthCheckTable or WriteTable. Both of these go through Analyse, which waits on a per-key
 * throttler, posts, tracks the call, converts the JSON to XML and throws on any status other than
 * "0". WriteTable then turns the nodes at the table's XPath into rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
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

namespace TextAnalyser_MeaningCloudConnector
{
    /// <summary>
    /// Sentiment analysis of a text through the MeaningCloud Sentiment Analysis API (version 2.1). One POST of the
    /// key, the text and its language gives the whole analysis; each table selects one part of it (the overall
    /// result, its sentences, its entities, its concepts) through the lists in SELS.
    /// </summary>
    public class TextAnalyser_MeaningCloudConnector : APIConnectorBase
    {
        private const string API_URL = "https://api.meaningcloud.com/sentiment-2.1";
        /// <summary>
        /// One constant feeds both the validation rule on pText and its note, so changing it
        /// changes both.
        /// </summary>
        private const int MAX_TEXT_LENGTH = 50000;
        /// <summary>
        /// Analyse passes this to Throttling.MsFromMaxCallsPerSecond to set the pause that each
        /// key's throttler keeps between calls.
        /// </summary>
        private const int MAX_CALLS_PER_SECOND = 2;

        private ParameterSimple pKey;
        private ParameterSimple pText;
        private ParameterSimple pLanguage;

        /// <summary>
        /// PopulateTableSet sets this field and Analyse uses it, so PopulateTableSet must run
        /// before any table request.
        /// </summary>
        private IHttpHelper _httpHelper;

        public override string Name => "Garvovex MeaningCloud Connector";

        public override string HelpUrl => ConvertHelpIdToURL("helpid:MeaningCloud_connector");

        protected override void PopulateTableSet(TableSet ts)
        {
            _httpHelper = HostServices.GetHttpHelper();
            // Because of this subscription, every request through this helper is sent as form data
            // and asks for JSON. Analyse relies on that when it parses the reply as JSON.
            _httpHelper.ConfigureRequest += onConfigureRequest;

            // The key is stored encrypted and marked as a connection parameter. It is the only
            // required input of CanAuthenticate.
            pKey = new ParameterSimple("key")
            {
                Label = "License key",
                ParameterMode = eInputParameterMode.REQUIRED,
                Encrypted = true,
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.Password,
                Notes = "Please enter the license key of your MeaningCloud account.",
                IsConnectionParam = true
            };

            pText = new ParameterSimple("text")
            {
                Label = "Text",
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.LargeText,
                Notes = $"The text to analyse. Max {MAX_TEXT_LENGTH} characters."
            };
            // Texts longer than the limit fail validation in onRequestTable, before any call is
            // made.
            pText.AddValidationRule(new LengthValidationRule(MAX_TEXT_LENGTH));

            // Values outside the listed codes fail validation. An empty value also ends up as
            // "en", because Analyse falls back to it.
            pLanguage = new ParameterSimple("language")
            {
                Label = "Language",
                Type = eInputParameterType.String,
                DefaultValue = "en",
                InitialUIValue = "en",
                UiType = eParameterExUIType.DROP_DOWN,
                Notes = "The language of the text; 'auto' lets the service detect it."
            }.SetPossibleValues(new PossibleParameterValue("auto", "Auto"),
                    new PossibleParameterValue("en", "English"),
                    new PossibleParameterValue("es", "Spanish"),
                    new PossibleParameterValue("fr", "French"),
                    new PossibleParameterValue("it", "Italian"),
                    new PossibleParameterValue("pt", "Portuguese"),
                    new PossibleParameterValue("ca", "Catalan"))
                .SetValidateAgainstPossibleVals();

            // The column names and the success value given here must match the columns and the
            // "true" value that WriteAuthCheckTable writes.
            ts.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .AsRequired(pKey)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));
            ts.AddTableDefinition("SentimentOverall").AsRequired(pKey, pText).AsOptional(pLanguage)
                .SetNotes("The sentiment of the whole text: its polarity (score_tag), agreement, subjectivity, confidence and irony.");
            ts.AddTableDefinition("SentimentBySentence").AsRequired(pKey, pText).AsOptional(pLanguage)
                .SetNotes("The sentiment of each sentence of the text, with its position in the text.");
            ts.AddTableDefinition("SentimentByEntity").AsRequired(pKey, pText).AsOptional(pLanguage)
                .SetNotes("The sentiment towards each entity (person, place, organisation …) named in the text.");
            ts.AddTableDefinition("SentimentByConcept").AsRequired(pKey, pText).AsOptional(pLanguage)
                .SetNotes("The sentiment towards each concept found in the text.");
        }

        private void onConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
        {
            e.WebRequest.Accept = "application/json";
            e.WebRequest.ContentType = "application/x-www-form-urlencoded";
        }

        /// <summary>
        /// A per-request copy of the parameter values, so each request works on its own values
        /// rather than on the shared parameter objects.
        /// </summary>
        private class Inputs
        {
            internal string key;
            internal string text;
            internal string language;
        }

        protected override void onRequestTable(RequestPackage r)
        {
            var i = new Inputs();
            // The values are read inside the callback, so what gets copied is what was just
            // validated for this request.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                i.key = pKey.CurrentValue;
                i.text = pText.CurrentValue;
                i.language = pLanguage.CurrentValue;
            });

            // Every data table posts the same request; the XPath chooses the part: /DATA itself
            // for the one-row overall result, or one of the list nodes for per-sentence,
            // per-entity and per-concept rows.
            switch (r.TableName)
            {
                case "CanAuthenticate":
                    WriteAuthCheckTable(r, i);
                    break;
                case "SentimentOverall":
                    WriteTable(r, i, "/DATA", SELS.SentimentOverall);
                    break;
                case "SentimentBySentence":
                    WriteTable(r, i, "/DATA/sentence_list", SELS.SentimentBySentence);
                    break;
                case "SentimentByEntity":
                    WriteTable(r, i, "/DATA/sentimented_entity_list", SELS.SentimentByEntity);
                    break;
                case "SentimentByConcept":
                    WriteTable(r, i, "/DATA/sentimented_concept_list", SELS.SentimentByConcept);
                    break;
                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// One row: "true" and "NA" when the service accepts the key, else "false" and its message.
        /// </summary>
        private void WriteAuthCheckTable(RequestPackage r, Inputs i)
        {
            using (var dt = new DataTable())
            {
                dt.Columns.Add("authenticated");
                dt.Columns.Add("error_message");
                try
                {
                    // The copied text and language are overwritten with a short fixed English
                    // sample. Any exception, from the HTTP call or from a refused status in
                    // Analyse, becomes a "false" row, so the table gets exactly one row either
                    // way.
                    i.text = "Test authentication";
                    i.language = "en";
                    Analyse(r, i);
                    dt.Rows.Add("true", "NA");
                }
                catch (Exception e)
                {
                    dt.Rows.Add("false", e.Message);
                }
                r.WriteSingle(dt);
            }
        }

        private void WriteTable(RequestPackage r, Inputs i, string nodeSelector, IList<Selector> selectors)
        {
            // Each table makes its own call with the full analysis. Only the nodes at nodeSelector
            // are handed, with the table's selectors, to DataHelper.ConvertToDataTable.
            var nodes = Analyse(r, i).SafeSelectNodes(nodeSelector);
            using (var dt = DataHelper.ConvertToDataTable(nodes, selectors))
            {
                r.WriteSingle(dt);
            }
        }

        /// <summary>
        /// Posts the text and gives the answer as XML under a DATA root. The service answers a refused request
        /// (a wrong key, no credits, a text it cannot read) with a status code other than 0 and a message,
        /// which is thrown.
        /// </summary>
        private XmlDocument Analyse(RequestPackage r, Inputs i)
        {
            // key, lang and txt are the form field names the service reads. For example, a request
            // with language unset posts lang=en.
            var fields = new Dictionary<string, string>
            {
                ["key"] = i.key,
                ["lang"] = string.IsNullOrEmpty(i.language) ? "en" : i.language,
                ["txt"] = i.text
            };

            // One throttler for every request with the same key; the key is hashed so it does not show in the name.
            GetCallThrottler("throttler-" + Util.Sha1HashNotSecure(i.key), Throttling.MsFromMaxCallsPerSecond(MAX_CALLS_PER_SECOND)).Wait();
            // The clock starts after the throttler's wait, so the tracked time covers only the
            // HTTP call.
            var start = DateTime.Now;
            string response = _httpHelper.Post(API_URL, Web.GetHttpPostString(fields));
            TrackAPICall(start, TrackingInfo.Table(r.TableName));

            // Putting the JSON under a DATA root lets the XPaths in onRequestTable and in the SELS
            // lists address it.
            var doc = DataHelper.ConvertJsonToXml(response, null, "DATA");
            var code = doc.SelectSingleNode("/DATA/status/code")?.InnerText;
            // A missing status node gives a null code, which also differs from "0". Such an answer
            // is treated as refused, and its message reads "(status )".
            if (code != "0")
            {
                throw new APIConnectorException("MeaningCloud refused the request: " + doc.SelectSingleNode("/DATA/status/msg")?.InnerText + " (status " + code + ").", this);
            }
            return doc;
        }

        public override IRequiredPermissions GetRequiredPermissions()
        {
            // The permission list holds only the single endpoint that Analyse posts to.
            return new SimpleRequiredPermissionsList(API_URL);
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("API Docs", "https://www.meaningcloud.com/developer/sentiment-analysis/doc/2.1", "");
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("Terms and Conditions", "https://www.meaningcloud.com/terms-and-conditions", "");
        }

        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.Free;
        }

        public override string LefAttributeName => "TEXTANALYSER";
    }
}
