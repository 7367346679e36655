/*
 * Exposes a set of utility tables that a host requests by name, each producing a small DataTable,
 * a raw text response or a stream of generated rows. PopulateTableSet creates the parameter
 * objects and attaches them to table definitions. onRequestTable copies the validated parameter
 * values into a per-request Inputs object and then dispatches on the table name. The parameter
 * fields are shared by every request, so their values are read only inside the validation
 * callback. For ReplaceTokensInFile, TweakQueryStringParameters rewrites the single UI token pair
 * into a prefixed key, so URL tokens, the UI pair and CSV tokens all end up in one collection that
 * the replacement loop scans.
 */
namespace HelperConnector {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using APIConnectorInterfaces;
    using APIConnectorInterfaces.Exceptions;
    using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
    using APIConnectorInterfaces.Interfaces.Connector_Services;
    using APIConnectorInterfaces.Tables_and_Data;
    using APIConnectorInterfaces.Tables_and_Data.Parameters;
    using APIConnectorInterfaces.Tables_and_Data.Rendering;
    using APIConnectorInterfaces.Tables_and_Data.Sels;

    /// <summary>
    /// Offers parsing and processing functionality which may be useful within a load script.
    /// </summary>
    public class HelperConnector : APIConnectorBase {
        /// <summary>
        /// Parameter definitions are created in PopulateTableSet and shared by all requests, so
        /// onRequestTable reads their CurrentValue only inside its validation callback.
        /// </summary>
        private ParameterSimple pInput;
        private ParameterSimple pFilePathRead;
        private ParameterSimple pFilePathTarget;
        private ParameterSimple pFilePathTokens;

        /// <summary>
        /// This is the single token pair offered in the UI. For URL requests,
        /// TweakQueryStringParameters turns it into a prefixed query key, and otherwise
        /// onRequestTable builds that key itself.
        /// </summary>
        private ParameterSimple pToken1Name;
        private ParameterSimple pToken1Value;

        /// <summary>
        /// A query key with this prefix carries one replacement: the part after the prefix names a
        /// {token} in the file. For example, token_id=42 replaces {id} with 42.
        /// </summary>
        private const string TOKEN_PREFIX = "token_";

        /// <summary>
        /// Constructor.
        /// </summary>
        public HelperConnector() {
        }

        #region Abstract
        /// <summary>
        /// Opportunity to populate the table set, ready for use in the UI and serving by the Connector.
        /// </summary>
        /// <param name="ts">TableSet to populate.</param>
        protected override void PopulateTableSet(TableSet ts) {
            // These fields are assigned before the table definitions below, because each
            // definition takes these same instances through AsRequired or AsOptional.
            this.pInput = new ParameterSimple("input") { Label = "Input Text", Notes = "", ParameterMode = eInputParameterMode.Mandatory, Type = eInputParameterType.Free };
            this.pFilePathRead = new ParameterSimple("filePath") { Label = "File Path", Notes = "", ParameterMode = eInputParameterMode.Mandatory, Type = eInputParameterType.Free };
            this.pFilePathTarget = new ParameterSimple("fileTarget") { Label = "Target File Path", Notes = "File to write containing replaced token values.", ParameterMode = eInputParameterMode.Mandatory, Type = eInputParameterType.Free };
            this.pFilePathTokens = new ParameterSimple("fileTokens") { Label = "Tokens File", Notes = "A CSV file containing a TokenName and TokenValue column. If the same tokens are also found in the URL they will override those in this file.", ParameterMode = eInputParameterMode.Mandatory, Type = eInputParameterType.Free };
            this.pToken1Name = new ParameterSimple("token1Name") { Label = "Token 1 Name", Notes = "e.g. name - the file you are reading in should then contain a {name} token.", ParameterMode = eInputParameterMode.Mandatory, Type = eInputParameterType.Free };
            this.pToken1Value = new ParameterSimple("token1Value") { Label = "Token 1 Value", Notes = "The value to replace the token with.", ParameterMode = eInputParameterMode.Mandatory, Type = eInputParameterType.Free };

            this.tableSet.AddTableDefinition("Encrypt")
                .AsRequired(this.pInput)
                .SetNotes($"Encrypts a string using the internal algorithm used by other connectors.");

            this.tableSet.AddTableDefinition("RequestInfo")
                .SetNotes($"Allows you to check the IP address which the request is being made from by your application.<br /><br />This may be useful in order to retrieve the IP address to white list in {CONSTS.ProductName}.");

            this.tableSet.AddTableDefinition("EchoParameters")
                .SetNotes($"This table echoes back any query string parameters to show how they are being received by {CONSTS.ProductName}.<br /><br />Note that this table will not run inside the {CONSTS.ProductName} UI, only when requested via the URL over HTTP.");

            // The response is raw plain text, not a DataTable, and the only parameter is the path
            // to read.
            this.tableSet.AddTableDefinition("HTMLDecodeFile")
                .SetIsRaw(TableDefinition.eRawDataType.PlainText)
                .AsRequired(this.pFilePathRead)
                .AddSpecialTableRequirements(eSpecialTableRequirement.LoadScriptRequired)
                .SetNotes($"Some services may return, for example XML, with angle brackets written as &lt; and &gt;. This table converts this back and provides a raw response which you can use to load the data into your application.<br /><br />" +
                          $"You might typically use this in after first running the SaveToDisk table in the Web Connector.");

            // Both file paths are required; the UI token pair and the tokens CSV path are
            // optional.
            this.tableSet.AddTableDefinition("ReplaceTokensInFile")
                .SetNotes($"Takes a file, replaces any tokens (e.g. {{name}}, {{id}}) with the values supplied (either via the URL or token CSV file) and writes it as a new file.<br /><br />" +
                          $"NOTE that although only one token replacement is shown in the UI, you can add as many as you like in the request URL.<br /><br />" +
                          $"These should be in the format ...&token_name1=value1&token_name2=value2... etc. If you are also using a Tokens File containing replacements the values in the URL will override these. See {base.buildLink(this.HelpUrl, "this page")}.")
                .AsRequired(this.pFilePathRead, this.pFilePathTarget)
                .AsOptional(this.pToken1Name, this.pToken1Value, this.pFilePathTokens)
                .AddSpecialTableRequirements(eSpecialTableRequirement.LoadScriptRequired)
                .AddSpecialTableRequirements(eSpecialTableRequirement.DoesNotSupportIncrementalLoad);

            // Both test tables are kept out of the UI list through SetDontShowInUIList.
            this.tableSet.AddTableDefinition("TestData")
                .SetNotes("Used for some automated tests. Not intended for end users and should be hidden in UI.").SetDontShowInUIList();

            this.tableSet.AddTableDefinition("TestBatchTable")
                .SetNotes("Used for some automated tests. Not intended for end users and should be hidden in UI.").SetDontShowInUIList();
        }

        /// <summary>
        /// Holds the parameter values for one request, so the switch below works on local copies
        /// rather than on the shared parameter fields.
        /// </summary>
        private class Inputs {
            internal string input;
            internal string filePathRead;
            internal string filePathTarget;
            internal string filePathTokens;

            internal string token1Name;
            internal string token1Value;
        }

        /// <summary>
        /// Get a table of data with the specified name and parameters.
        /// </summary>
        /// <param name="r">Definition of the request.</param>
        protected override void onRequestTable(RequestPackage r) {
            Inputs inputs = new Inputs();
            // The copying happens inside the callback passed to the validation call, so the values
            // taken are the ones set while validating this request.
            this.tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () => {
                inputs.input = this.pInput.CurrentValue;
                inputs.filePathRead = this.pFilePathRead.CurrentValue;
                inputs.filePathTarget = this.pFilePathTarget.CurrentValue;
                inputs.filePathTokens = this.pFilePathTokens.CurrentValue;
                inputs.token1Name = this.pToken1Name.CurrentValue;
                inputs.token1Value = this.pToken1Value.CurrentValue;
            });

            // Each case writes its own response. Any name not listed falls through to default and
            // throws an unsupported-table exception.
            switch (r.TableName) {
                case "Encrypt":
                    // Writes one row pairing the raw input with ParamEncryptor's output for it.
                    using (DataTable data = this.DataHelper.CreateEmptyDataTable("Original", "Encrypted")) {
                        data.Rows.Add(inputs.input, this.ParamEncryptor.Encrypt(inputs.input));
                        r.WriteSingle(data);
                    }
                    break;

                case "RequestInfo":
                    // RequestInfo rejects the integrated host environment outright. Everywhere
                    // else it still writes a row, with a real address only for load URL requests.
                    if (this.HostServices.Environment.IsRunningIntegratedInSense) {
                        throw new APIConnectorException($"{r.TableName} is not supported in Sense.", this);
                    }
                    using (DataTable data = this.DataHelper.CreateEmptyDataTable("Status", "UserHostAddress")) {
                        // Only a request by load URL over HTTP carries a caller address. Other environments get
                        // an explanatory row instead of an empty value.
                        if (r.Environment == eEnvironment.DataRequest) {
                            data.Rows.Add("OK", r.AdditionalRequestInfo.UserHostAddress);
                        } else {
                            data.Rows.Add("NA - You should reload this table from your application using the URL over HTTP and retrieve the value from there.", "Run from GarvovexView or Garvovex Sense.");
                        }
                        r.WriteSingle(data);
                    }
                    break;

                case "EchoParameters":
                    // EchoParameters needs the HTTP query string, so it throws for every
                    // environment other than a request by load URL.
                    if (r.Environment != eEnvironment.DataRequest) {
                        if (this.HostServices.Environment.IsRunningIntegratedInSense) {
                            throw new QwcException("This table is not supported in Sense.");
                        } else {
                            throw new QwcException("This table can only be run via a URL over HTTP. You can simply take another request URL e.g. .../ConnectorName/?table=TableName&param1=... and replace it with .../HelperConnector/?table=" + r.TableName + "&param1=...");
                        }
                    }
                    using (DataTable data = this.DataHelper.CreateEmptyDataTable("Key", "Value")) {
                        foreach (string key in r.QueryParams.Keys) {
                            // Writes one row per query key. A key with several values yields the
                            // collection's combined value for that key.
                            data.Rows.Add(key, r.QueryParams[key]);
                        }
                        r.WriteSingle(data);
                    }
                    break;

                // The braces scope the size and sleep locals to this case.
                case "TestData": {
                    int numRows = 500;
                    int numCols = 30;
                    int msSleep = 10;
                    // The size and sleep overrides are read only from a load URL's query. int.Parse throws on
                    // non-numeric input rather than falling back to the defaults.
                    if (r.Environment == eEnvironment.DataRequest) {
                        string nRows = r.QueryParams["numRows"];
                        if (!string.IsNullOrEmpty(nRows)) {
                            numRows = int.Parse(nRows);
                        }
                        string nCols = r.QueryParams["numCols"];
                        if (!string.IsNullOrEmpty(nCols)) {
                            numCols = int.Parse(nCols);
                        }
                        string slp = r.QueryParams["msSleep"];
                        if (!string.IsNullOrEmpty(slp)) {
                            msSleep = int.Parse(slp);
                        }
                    }
                    // With no overrides this produces 500 rows of 30 columns, sleeping 10 ms per
                    // row.
                    this.generateDummyData(r, numCols, numRows, msSleep);
                    break;
                }

                case "TestBatchTable":
                    // Declared but unimplemented, so every request for it throws.
                    throw new APIConnectorUnsupportedTableException(this, "In development.");
                

                case "HTMLDecodeFile":
                    // The path check runs before the read, so a disallowed path throws before the
                    // file is opened.
                    this.HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(inputs.filePathRead);
                    // The whole file is read into memory, HTML-decoded (for example &lt; becomes
                    // <) and returned unchanged otherwise.
                    string plainText = APIConnectorInterfaces.Helpers.Web.HtmlDecode(File.ReadAllText(inputs.filePathRead));
                    r.WriteRaw(plainText, "text/plain");
                    break;

                case "ReplaceTokensInFile":
                    // Failures inside the try become a single row with "Error - " plus the
                    // message, an empty token list and a count of 0. That row is still written, so
                    // the request does not surface the exception.
                    using (DataTable data = this.DataHelper.CreateEmptyDataTable("Status", "TokensReplaced", "TokensReplacedCount")) {
                        try {
                            // This runs before any file access, so matching paths fail without
                            // reading or writing anything and end up as an Error row.
                            if (inputs.filePathTarget.EXT_AreSameLetters(inputs.filePathRead, true)) {
                                throw new APIConnectorException("Source and target files must be different.", this);
                            }
                            // Source and target are both checked before the file is read, so a
                            // disallowed target stops the request before any work is done.
                            this.HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(inputs.filePathRead);
                            this.HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(inputs.filePathTarget);

                            string fileContent = File.ReadAllText(inputs.filePathRead);
                            List<string> replaced = new List<string>();
                            System.Collections.Specialized.NameValueCollection queryParams = null;
                            // Outside a load URL's request the query string is not available, so a one-entry
                            // collection is built from the single UI token pair using the same
                            // prefixed key that TweakQueryStringParameters produces for URL
                            // requests.
                            if (r.Environment != eEnvironment.DataRequest) {
                                queryParams = new System.Collections.Specialized.NameValueCollection(1);
                                if (!string.IsNullOrEmpty(inputs.token1Name)) {
                                    queryParams.Add(TOKEN_PREFIX + inputs.token1Name, inputs.token1Value);
                                }
                            } else {
                                // By load URL this is the request's own collection, so adding CSV
                                // tokens below also adds them to r.QueryParams.
                                queryParams = r.QueryParams;
                            }
                            // The tokens CSV is optional. A missing file is skipped silently after
                            // its path passes the permission check.
                            if (!string.IsNullOrEmpty(inputs.filePathTokens)) {
                                this.HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(inputs.filePathTokens);
                                if (File.Exists(inputs.filePathTokens)) {
                                    // Each CSV row arrives as a collection keyed by column header.
                                    // Rows lacking a non-empty TokenName or TokenValue are
                                    // ignored, so a token cannot be replaced with an empty string
                                    // from the file.
                                    foreach (System.Collections.Specialized.NameValueCollection csvNvc in DelimitedFileHelpers.ConvertCSVLocalOrWebFileToEnumerableNVCs(inputs.filePathTokens, ",")) {
                                        if (!string.IsNullOrEmpty(csvNvc["TokenName"]) && !string.IsNullOrEmpty(csvNvc["TokenValue"])) {
                                            string csvValueName = TOKEN_PREFIX + csvNvc["TokenName"];
                                            // URL and UI tokens take precedence: a CSV value is
                                            // set only when the prefixed key is absent or empty.
                                            // For example, URL token_id=5 and CSV row id,9 leave
                                            // {id} replaced by 5.
                                            if (string.IsNullOrEmpty(queryParams[csvValueName])) {
                                                queryParams.Set(csvValueName, csvNvc["TokenValue"]);
                                            }
                                        }
                                    }
                                }
                            }

                            // Replacements are applied one after another in the collection's key
                            // order. If one value contains another {token}, a later pass replaces
                            // that token too.
                            foreach (string key in queryParams.AllKeys.Where(a => a.StartsWith(TOKEN_PREFIX))) {
                                // Strips the prefix and wraps the rest in braces. For
                                // "token_name", Substring(6, 10 - 6) gives "name", which becomes
                                // "{name}".
                                string cleanKey = "{" + key.Substring(TOKEN_PREFIX.Length, key.Length - TOKEN_PREFIX.Length) + "}";
                                // Only tokens actually found in the file are counted. Keys with no
                                // match leave the content and the report unchanged.
                                if (fileContent.Contains(cleanKey)) {
                                    fileContent = fileContent.Replace(cleanKey, queryParams[key]);
                                    replaced.Add(cleanKey);
                                }
                            }

                            // The target is written even when nothing was replaced;
                            // File.WriteAllText overwrites an existing file.
                            File.WriteAllText(inputs.filePathTarget, fileContent);
                            // The list is sorted so TokensReplaced is alphabetical, for example
                            // "{id},{name}" with a count of 2.
                            replaced.Sort();
                            data.Rows.Add("OK", string.Join(",", replaced), replaced.Count);
                        } catch (Exception ex) {
                            data.Rows.Add("Error - " + ex.Message, "", 0);
                        }

                        r.WriteSingle(data);
                    }
                    break;

                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Only ReplaceTokensInFile is changed. The UI pair is removed and re-added as one prefixed
        /// key, so token1Name=name&amp;token1Value=Bob becomes token_name=Bob. An empty name
        /// removes both keys and adds nothing.
        /// </summary>
        protected override void TweakQueryStringParameters(string tableName, System.Collections.Specialized.NameValueCollection queryParams) {
            if (tableName == "ReplaceTokensInFile") {
                string tokenName = queryParams[this.pToken1Name.Key];
                string tokenValue = queryParams[this.pToken1Value.Key];
                queryParams.Remove(this.pToken1Name.Key);
                queryParams.Remove(this.pToken1Value.Key);
                if (!string.IsNullOrEmpty(tokenName)) {
                    queryParams.Add(TOKEN_PREFIX + tokenName, tokenValue);
                }
            }
        }

        /// <summary>
        /// Builds noCols columns named Column_1 upward, fills noRows rows, and writes them in
        /// batches of 10. The table is cleared after each batch, so at most one batch is held in
        /// memory.
        /// </summary>
        private void generateDummyData(RequestPackage r, int noCols, int noRows, int msSleep) {
            int batchSize = 10;

            List<Selector> sels = new List<Selector>();
            for (int colNo = 1; colNo <= noCols; colNo++) {
                sels.Add(new Selector() {
                    Type = eDataType.Unspecified,
                    Name = "Column_" + colNo,
                    Renderer = new CustomColumnRenderer(s => "<b>" + s + "</b>", false),
                    Tag = "Custom"
                });
            }

            // Tag and renderer are applied again to every created column through the column
            // extension methods, on top of the values given in each Selector.
            using (DataTable data = this.DataHelper.CreateDataTable(sels, false)) {
                foreach (DataColumn column in data.Columns) {
                    column.EXT_SetDataColumnTag(eDataType.Unspecified, "");
                    column.EXT_SetDataColumnRenderer(new CustomColumnRenderer(s => "<b>" + s + "</b>", false));
                }

                for (int rowNo = 1; rowNo <= noRows; rowNo++) {
                    DataRow row = data.NewRow();
                    for (int colNo = 1; colNo <= noCols; colNo++) {
                        string value = "Cell " + colNo + ", " + rowNo;
                        // Column numbers are 1-based but the row indexer is 0-based. Column 3 of
                        // row 7 goes to index 2 with the value "Cell 3, 7".
                        row[colNo - 1] = value;
                    }
                    data.Rows.Add(row);

                    // Every 100th row stores one entry in Cache under a key such as item-100,
                    // item-200.
                    if (rowNo % 100 == 0) {
                        this.Cache.SaveToCache("item-" + rowNo, "test data " + rowNo + " XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");
                    }
                    // Once 10 rows accumulate they are written and removed. With 500 rows this
                    // gives 50 writes inside the loop.
                    if (data.Rows.Count >= batchSize) {
                        r.Write(data);
                        data.Rows.Clear();
                    }
                    // The start time is taken before the sleep, so each tracked call's duration
                    // covers it. A sleep of 0 skips tracking entirely.
                    DateTime start = DateTime.Now;
                    if (msSleep > 0) {
                        Thread.Sleep(msSleep);
                        this.TrackAPICall(start, TrackingInfo.Table(r.TableName, ExtraInfo.Create("Dummy API Log Track " + rowNo)));
                    }

                    if (rowNo % 100 == 0) {
                        // Progress is reported only on multiples of 100. With noRows of 250, it
                        // updates at rows 100 and 200.
                        r.Progress.Set(noRows, rowNo, "Currently on row " + rowNo + " of " + noRows + ".");
                    }
                    // Cancellation is checked after each row, so rows still in the table are
                    // flushed by the final write below.
                    if (r.Progress.Cancelled) {
                        break;
                    }
                }
                // Writes any partial last batch. A noRows of 0 still triggers one write of the
                // empty table, while 500 rows end with an empty table and no extra write.
                if (data.Rows.Count > 0 || noRows == 0) {
                    r.Write(data);
                }
            }
        }

        /// <summary>
        /// User-friendly name of the Connector, eg. 'My Great Connector'.
        /// </summary>
        public override string Name => "Garvovex Helper Connector";

        /// <summary>
        /// URL to documentation for the Connector, or null.
        /// </summary>
        public override string HelpUrl => ConvertHelpIdToURL("helpid:Helper_connector");

        /// <summary>
        /// Tell the UI that we want to cache responses.
        /// </summary>
        public override bool NeedCache => true;

        /// <summary>
        /// Get the mimimum calling price band required to run.
        /// </summary>
        public override ePriceBand GetPriceBand() {
            // Returns the Q1 band as the minimum required to run this connector.
            return ePriceBand.Q1;
        }
        #endregion

    }
}
