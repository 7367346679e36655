/*
 * Exposes a MongoDB database as two tables: a list of the database's collection names and the
 * documents of one collection. PopulateTableSet builds the parameter objects and table definitions
 * first, because onRequestTable reads those same parameter fields. For each request, the current
 * parameter values are copied into a new Inputs object. An MDB built from those values is then
 * checked for localhost hosts, and the work is sent to one of its methods by table name.
 * Collection names are buffered into a one-column DataTable, while collection documents are
 * written by MDB itself in chunks of the buffer size.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using System;
using System.Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using System.Collections.Generic;
using System.Linq;

namespace MongoDBConnector
{
    class MongoDBConnector : APIConnectorBase, IUseNonStandardHTTPCalls
    {
        /// <summary>
        /// These parameter fields are created once by PopulateTableSet and shared by every request;
        /// per-request values are read from them only inside the validation callback in
        /// onRequestTable.
        /// </summary>
        ParameterSimple pId;
        ParameterSimple pServerOrConnectionString;
        ParameterSimple pPort;
        ParameterSimple pMaxRows;
        ParameterSimple pDBName;
        ParameterSimple pCollection;
        ParameterSimple pUserName;
        ParameterSimple pPassword;
        ParameterSimple pMaxRowsToUseBuilding;
        ParameterSimple pJSONQuery;
        ParameterSimple pSubDocumentKeyPath;
        ParameterSimple pSubDocumentPath;
        ParameterSimple pBufferSize;

        public override string Name => "Garvovex MongoDB Connector";

        public override string HelpUrl => APIConnectorBase.ConvertHelpIdToURL("helpid:MongoDB_connector");

        public override System.Collections.Generic.IEnumerable<string> Tags => new string[] { "Deprecated" };

        /// <summary>
        /// The key and label serve both the parameter definition and the localhost check, so a
        /// rejected host is reported against the Server / Connection String input.
        /// </summary>
        internal const string SERVER_PARAM_KEY = "server";
        internal const string SERVER_PARAM_LABEL = "Server / Connection String";
        protected override void PopulateTableSet(TableSet ts)
        {
            pServerOrConnectionString = new ParameterSimple(SERVER_PARAM_KEY)
            {
                Label = SERVER_PARAM_LABEL,
                Notes = "If your value begins with mongodb:// it will be used as a standard connection string" + Environment.NewLine + "(i.e. port, username/password and database inputs will be ignored).",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
                IsConnectionParam = true
            };
            // This parameter is not placed in either table definition below; its value reaches
            // Inputs._id, which only the DocumentAsXML branch passes to GetDocumentAsXML.
            pId = new ParameterSimple("_id")
            {
                Label = "_id",
                Notes = "e.g. 5416f68f63141569f692b8b5.",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String,
            };

            pPort = new ParameterSimple("port")
            {
                Label = "Port",
                Notes = "Defaults to 27017.",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.Integer,
                IsConnectionParam = true
            };
            pUserName = new ParameterSimple("userName")
            {
                Label = "Username",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
                IsConnectionParam = true
            };

            pPassword = new ParameterSimple("password")
            {
                Label = "Password",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
                Encrypted = true,
                UiType = eParameterExUIType.Password,
                IsConnectionParam = true
            };

            pDBName = new ParameterSimple("database")
            {
                Label = "Database Name",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
                IsConnectionParam = true
            };

            pMaxRows = new ParameterSimple("maxRows")
            {
                Label = "Max Number Of Documents",
                Notes = "This might be useful to limit the number of documents processed during application development. Note that the connector will also then only inspect this many items when establishing the columns for the table.",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.Integer
            };

            pCollection = new ParameterSimple("collection")
            {
                Label = "Collection Name",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String
            };

            pJSONQuery = new ParameterSimple("jsonQuery")
            {
                Label = "JSON Query",
                Notes = "e.g. {\"year\": 2000}, {\"Sales\":{ $gte: 5000}}, {\"published\": { $gte: { \"$date\": \"2016-07-20T23:23:50Z\" }}}. See the docs page for a link to a full list of operators supported.",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String
            };

            pSubDocumentKeyPath = new ParameterSimple("subDocumentKeyPath")
            {
                Label = "Sub Document Key Path",
                Notes = "e.g. subdoc1/field2. You can also access array elements e.g. subdoc1/subdoc2[2]/subdoc3.",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String
            };

            pSubDocumentPath = new ParameterSimple("subDocumentPath")
            {
                Label = "Sub Document Path",
                Notes = "e.g. subdoc1/subdoc2.",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String
            };

            // The default of 10000 becomes inputs.bufferSize, which LoadCollection receives as the
            // size of each streamed table.
            pBufferSize = new ParameterSimple("tableBufferSize")
            {
                Label = "Table Buffer Size",
                Notes = CONSTS.ProductName + " will stream the results in tables of this size.",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.Integer,
                DefaultValue = "10000",
                AdditionalUrlParameterMode = eIncludeInAdditionalUrlParametersMode.Optional,
            };

            // This is hidden and has a minimum of 1; onRequestTable also turns any value below 1
            // into null.
            pMaxRowsToUseBuilding = new ParameterSimple("maxRowsToUseBuilding")
            {
                Label = "Max Documents For Establishing Columns",
                Notes = "Leave this empty to test all documents to establish table columns.",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.Integer,
                Minimum = 1,
                Hidden = true
            };

            // This is the connection-check table, so it needs only server and database. Port and
            // credentials are optional, and no collection is needed.
            tableSet.AddTableDefinition("Collections")
                .SetIsConnectionCheckTable()
                .AddParameterSets(
                    ParameterSetCreator.Required(pServerOrConnectionString),
                    ParameterSetCreator.Optional(pPort),
                    ParameterSetCreator.Required(pDBName),
                    ParameterSetCreator.Optional(pUserName, pPassword)
                )
                .SetNotes("Lists all the Collections for the database specified.<br /><br />Note that this table may error if you do not have " +
                "sufficient permissions to list collections however you can still enter a known collection name in the Collection table.");

            // Adds pCollection as a required input and groups every query, sub-document, buffer
            // and row-limit input in one optional set.
            tableSet.AddTableDefinition("Collection")
                .AddParameterSets(
                    ParameterSetCreator.Required(pServerOrConnectionString),
                    ParameterSetCreator.Optional(pPort),
                    ParameterSetCreator.Required(pDBName, pCollection),
                    ParameterSetCreator.Optional(pUserName, pPassword, pMaxRows, pJSONQuery, pSubDocumentKeyPath, pSubDocumentPath, pBufferSize, pMaxRowsToUseBuilding)
                )
                .SetNotes("Lists all the documents for the database and collection specified.<br /><br />" +
                "Note however that it is only able to extract the top level values from the document. You can use the 'Sub Document' inputs to extract deeper structures from your MongoDB documents.");
        }

        protected override void onRequestTable(RequestPackage r)
        {
            // A fresh Inputs per request holds a private copy of the values, so the steps after
            // validation never read the shared parameter fields.
            Inputs inputs = new Inputs();


            // All reads of CurrentValue happen inside this callback, after the request's values
            // have been validated and applied to the parameters.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                inputs.Server = pServerOrConnectionString.CurrentValue;
                inputs.DBName = pDBName.CurrentValue;
                inputs.Collection = pCollection.CurrentValue;
                inputs._id = pId.CurrentValue;
                inputs.JSONQuery = pJSONQuery.CurrentValue;
                inputs.Password = pPassword.CurrentValue;
                inputs.UserName = pUserName.CurrentValue;
                inputs.SubDocumentKeyPath = pSubDocumentKeyPath.CurrentValue;
                inputs.SubDocumentPath = pSubDocumentPath.CurrentValue;
                inputs.Port = pPort.CurrentValueAsInt();
                inputs.MaxRows = pMaxRows.CurrentValueAsInt();
                inputs.bufferSize = pBufferSize.CurrentValueAsInt();
                inputs.maxRowsToUseBuilding = pMaxRowsToUseBuilding.CurrentValueAsInt();

                // A value under 1 means no limit, so 0 or -5 becomes null, while 50 stays 50.
                if (inputs.maxRowsToUseBuilding < 1)
                    inputs.maxRowsToUseBuilding = null;
            });

            // MDB is built before the switch so its Hosts can be checked before any table work
            // starts.
            MDB mdb = new MDB(inputs);

            // When localhost access is not allowed, each host reported by MDB is run through the
            // rule. Any such host stops the request before a query is made.
            if (!HostServices.Environment.AllowLocalHostAccess)
            {
                var noLocalhostVerifier = new BlockLocalhostNameValidationRule();
                foreach (var host in mdb.Hosts)
                    noLocalhostVerifier.Run(SERVER_PARAM_KEY, host, SERVER_PARAM_LABEL);
            }

            switch (r.TableName)
            {
                case "Collections":
                    // The using block disposes the one-column DataTable after WriteSingle has sent
                    // it.
                    using (var dt = fromList("Name", mdb.GetCollections(inputs.DBName)))
                    {
                        r.WriteSingle(dt);
                    }
                    break;
                // Both names share one call. For "CollectionAsXML", EndsWith("AsXML") is true and
                // MDB is asked for XML output; for "Collection" it is false.
                case "Collection":
                case "CollectionAsXML":
                    mdb.LoadCollection(r, inputs.DBName, r.TableName.EndsWith("AsXML"), inputs.bufferSize);
                    break;
                case "DocumentAsXML":
                    // The document fetched by _id is converted from JSON to XML under a root named
                    // "DATA". It is written raw, with elements laid out as rows and columns.
                    var xml = mdb.GetDocumentAsXML(inputs._id);
                    r.WriteRAW(DataHelper.ConvertJsonToXml(xml, null, "DATA").OuterXml, RequestPackage.eCommonRawForm.ElementsAsRowsAndColumns);
                    break;
                // These names and any unknown name all end in
                // APIConnectorUnsupportedTableException.
                case "Databases":
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
                case "DatabasesAndCollections":
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Builds a one-column table named colName with one row per string, in list order; an empty
        /// list gives the column and no rows. The caller owns the returned table and must dispose
        /// of it.
        /// </summary>
        private DataTable fromList(string colName, List<string> list)
        {
            var dt = DataHelper.CreateEmptyDataTable(colName);
            list.ForEach(s => dt.Rows.Add(s));
            return dt;
        }

        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.Band5;
        }

        public override string LefAttributeName => "MONGODB";

        /// <summary>
        /// Holds one request's parameter values after validation so MDB and the switch in
        /// onRequestTable can read them. Integer inputs keep nullable types, so
        /// maxRowsToUseBuilding can be cleared to null to mean no limit.
        /// </summary>
        internal class Inputs
        {
            internal int? Port, MaxRows, bufferSize, maxRowsToUseBuilding;
            internal string _id, Server, DBName,
                Collection, UserName, Password, JSONQuery,
                SubDocumentKeyPath, SubDocumentPath;
        }
    }
}
