/*
 * Connects to a MongoDB server through the driver's MongoServer API and turns collection contents
 * into DataTables written to a RequestPackage. The constructor either uses the server input as a
 * complete connection string or assembles one from the separate inputs, then records the instance
 * host names. LoadCollection reads the cursor in two passes: the first only gathers column names
 * from document field names, and the second fills rows and writes a table each time the per-table
 * row limit or the document cap is reached. An optional slash-separated sub-document path,
 * resolved by getValueFromPath, selects a nested document or array per document, and raw mode
 * bypasses tables to write each document as XML text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System.Diagnostics;
using System.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System.Text.RegularExpressions;

namespace MongoDBConnector
{
    class MDB
    {

        /// <summary>
        /// Strict mode yields standard-compliant JSON, writing BSON-specific types in extended-JSON
        /// wrapper form; it is shared by GetDocumentAsXML and raw-mode loading.
        /// </summary>
        private static readonly JsonWriterSettings JSON_SETTINGS = new JsonWriterSettings { OutputMode = JsonOutputMode.Strict };

        private readonly MongoServer _server;
        /// <summary>
        /// Filled once in the constructor from the instances the driver reports at that moment.
        /// </summary>
        internal readonly string[] Hosts;
        private readonly Inputs _inputs;
        /// <summary>
        /// Column holding the value read through SubDocumentKeyPath, so rows produced from a nested
        /// document or array can be matched back to the document they came from.
        /// </summary>
        private const string LINKING_ID_COL_NAME = "linking_id";

        /// <summary>
        /// Segment separator used by getValueFromPath.
        /// </summary>
        private readonly char SLASH = Char.Parse("/");

        internal MDB(Inputs inputs)
        {
            _inputs = inputs;

            string cs = "";

            // The check ignores case; when it matches, the user, password and port inputs play no
            // part in the connection, though DBName is still used later by getMongoDB.
            if (inputs.Server.ToLower().StartsWith("mongodb://"))
            {
                cs = inputs.Server;
            }
            else
            {
                cs = "mongodb://";

                if (!string.IsNullOrEmpty(_inputs.UserName)) { cs = cs + inputs.UserName + ":" + inputs.Password + "@"; };
                cs = cs + inputs.Server;
                if (inputs.Port != null) { cs = cs + ":" + inputs.Port; }
                if (!String.IsNullOrEmpty(inputs.DBName))
                {
                    cs = cs + "/" + inputs.DBName;
                }
            }

            MongoClient client = new MongoClient(cs);

            _server = client.GetServer();
            // Lists hosts as known at construction time; a change to the replica set afterwards is
            // not reflected here.
            Hosts = _server.Instances.Select(instance => instance.Address.Host).ToArray();
        }

        /// <summary>
        /// A null or empty name falls back to the configured DBName, so callers passing nothing
        /// read the default database.
        /// </summary>
        private MongoDatabase getMongoDB(string dbName = null)
        {
            if (string.IsNullOrEmpty(dbName))
            {
                dbName = _inputs.DBName;
            }
            MongoDatabase db = _server.GetDatabase(dbName);
            return db;
        }

        internal List<string> GetDatabases()
        {
            return _server.GetDatabaseNames().ToList();
        }

        internal List<string> GetCollections(string dbName)
        {
            MongoDatabase db = getMongoDB(dbName);
            return db.GetCollectionNames().ToList(); 
        }

        /// <summary>
        /// Produces one two-column table with a row per database/collection pair and writes it
        /// once; a database without collections adds no row, and the using block disposes the table
        /// after the write.
        /// </summary>
        internal void LoadDatabasesAndCollections(RequestPackage rp, IDataHelper dh)
        {
            using (DataTable dt = dh.CreateEmptyDataTable(new string[] { "Database", "Collection" }))
            {
                foreach (var db in GetDatabases())
                {
                    foreach (var col in GetCollections(db))
                    {
                        dt.Rows.Add(db, col);
                    }
                }

                rp.WriteSingle(dt);
            }
        }

        /// <summary>
        /// Looks the id up in the configured database and collection and returns the document as
        /// strict JSON; id must be a valid ObjectId string or ObjectId.Parse throws.
        /// </summary>
        internal string GetDocumentAsXML(string id)
        {
            var collection = getMongoDB().GetCollection(_inputs.Collection);

            var doc =
                collection.FindOneById(ObjectId.Parse(id));

            return doc.ToJson(JSON_SETTINGS);
        }


        /// <summary>
        /// Because of Conditional("DEBUG"), calls to this method are removed unless the calling
        /// code is compiled with DEBUG defined.
        /// </summary>
        [Conditional("DEBUG")]
        internal void LoadCollectionDummy(RequestPackage rp)
        {
            // Trace with these values: 7000 rows never reach the 10000 limit, so the write fires
            // when noOfRows hits 7000, the loop breaks, and the final check finds an empty clone,
            // giving exactly one table.
            int MAX_ROWS_PER_TABLE=10000;

            long noOfRowsToCreate = 7000;

            DataTable dt = new DataTable();
            var columns = dt.Columns;
            int noOfRows = 0;
            int noOfDocumentsProcessed = 0;
            int noOfTablesSentToOutput = 0;
            List<DataRow> tempRows = new List<DataRow>();
            for (int colNo = 0; colNo < 30; colNo++)
            {
                columns.Add("Col_" + colNo);
            }
            try
            {
                for (var t = 0; t < noOfRowsToCreate; t++)
                {
                    try
                    {
                        var table = dt.NewRow();
                        noOfDocumentsProcessed++;

                        noOfRows++;
                        for (int colNo = 0; colNo < 30; colNo++)
                        {
                            table["Col_" + colNo] = Guid.NewGuid().ToString()+ " test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test test";
                        }
                        dt.Rows.Add(table);
                        tempRows.Add(table);
                        // Progress and cancellation are only checked every 500 rows, so a cancel
                        // request can take up to 500 more rows to take effect.
                        if (noOfDocumentsProcessed % 500 == 0)
                        {
                            rp.Progress.Set((int)noOfRowsToCreate, noOfDocumentsProcessed,
                                "Extracting document " + noOfDocumentsProcessed + " of " + noOfRowsToCreate + " (" + noOfTablesSentToOutput +
                                " tables sent to output so far)");
                            if (rp.Progress.Cancelled) break;
                        }

                        if (dt.Rows.Count >= MAX_ROWS_PER_TABLE || noOfRows == noOfRowsToCreate)
                        {
                            rp.Write(dt);
                            rp.Progress.Set((int) noOfRowsToCreate, noOfDocumentsProcessed,
                                "Extracting document " + noOfDocumentsProcessed +
                                " of " + noOfRowsToCreate + " (" + noOfTablesSentToOutput +
                                " tables sent to output so far)");
                            if (rp.Progress.Cancelled) break;
                            var oldDt = dt;
                            dt = dt.Clone(); // replaces '= new DataTable(); but preserves columns definitions
                            columns = dt.Columns;
                            // The written table is disposed only after the clone has taken its
                            // place, so the loop always has a live table to add to.
                            oldDt.Dispose();
                            noOfTablesSentToOutput++;
                            if (noOfDocumentsProcessed >= noOfRowsToCreate)
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            if (dt.Rows.Count > 0)
            {
                rp.Write(dt);
                noOfTablesSentToOutput++;
            }
        }

        /// <summary>
        /// maxRowsPerDataTable caps rows per written table; if null is passed, the lifted
        /// comparison with null is false, so tables are written only when the document cap is
        /// reached and at the final flush.
        /// </summary>
        internal void LoadCollection(RequestPackage rp, string dbName, bool isRaw, int? maxRowsPerDataTable = 10000)
        {
            MongoCollection<BsonDocument> collection = getMongoDB(dbName).GetCollection(_inputs.Collection);

            MongoCursor<BsonDocument> cursor = null;

            // An empty query reads every document; otherwise the JSON text is parsed into a
            // BsonDocument whose top-level elements form the filter, and malformed JSON makes
            // Deserialize throw.
            if (string.IsNullOrEmpty(_inputs.JSONQuery))
                cursor = collection.FindAllAs<BsonDocument>();
            else
            {
                QueryDocument q =
                    new QueryDocument(BsonSerializer.Deserialize<BsonDocument>(_inputs.JSONQuery).Elements);

                cursor = collection.Find(q);
            }
            // The cap starts as the server-side count for the same query, and MaxRows can only
            // lower it: 1200 matches with MaxRows 500 gives 500, while MaxRows 5000 leaves 1200.
            long maxNoDocsToProcess = cursor.Count();

            if (_inputs.MaxRows != null)
                if (_inputs.MaxRows < maxNoDocsToProcess) maxNoDocsToProcess = (long)_inputs.MaxRows;

            DataTable dt = new DataTable();
            var dtColumns = dt.Columns;
            // Sub-document mode needs both paths set; with either one missing each whole document
            // maps to one row.
            var useBranch1 = !string.IsNullOrEmpty(_inputs.SubDocumentKeyPath) &&
                             !string.IsNullOrEmpty(_inputs.SubDocumentPath);

            // Duplicate names are skipped, so columns keep the order in which fields are first
            // seen across all documents.
            Action<string> addColumn = (string colName) =>
            {
                {
                    if (!dtColumns.Contains(colName))
                    {
                        dtColumns.Add(colName);
                    }
                }
            };

            var MONGO_JSON_SERIALIZER_SETTINGS = JSON_SETTINGS;

            IProgress prog = rp.Progress;
            // Need to track Output Tables Column definitions
            Action<bool> createColumnsAndMaybeSend = sendData =>
            {
                // The counters are local to each pass, so the sending pass counts again from zero
                // and the cursor is enumerated from its start in each pass.
                int noOfTablesSentToOutput = 0;
                long noOfDocumentsProcessed = 0;
                try
                {
                    foreach (var item in cursor)
                    {
                        noOfDocumentsProcessed++;

                        // The counter is incremented before the check, so with a cap of 500 the
                        // 501st document is fetched and then the loop stops. In the column pass
                        // maxRowsToUseBuilding limits the sample; fields first seen later still
                        // get columns in the sending pass, since addColumn runs there too, but
                        // they are appended after the sampled ones.
                        if (noOfDocumentsProcessed > maxNoDocsToProcess ||
                            (!sendData && _inputs.maxRowsToUseBuilding != null &&
                             noOfDocumentsProcessed > _inputs.maxRowsToUseBuilding))
                        {
                            break;
                        }
                        try
                        {
                            // Cancellation is only checked at these 500-document steps and after
                            // each table write.
                            if (noOfDocumentsProcessed % 500 == 0)
                            {
                                if (sendData)
                                    prog.Set((int) maxNoDocsToProcess, (int) noOfDocumentsProcessed,
                                        "Streaming Data: Extracting document " + noOfDocumentsProcessed + " of " +
                                        maxNoDocsToProcess +
                                        " (" + noOfTablesSentToOutput + " tables sent to output so far)");
                                else
                                    prog.Set((int) maxNoDocsToProcess, (int) noOfDocumentsProcessed,
                                        "Building Columns: Extracting document " + noOfDocumentsProcessed + " of " +
                                        maxNoDocsToProcess);
                                if (prog.Cancelled) break;
                            }

                            if (isRaw)
                            {
                                // Raw mode writes each document straight out, in the sending pass
                                // only, and never adds rows to dt.
                                if (!sendData) continue;
                                // Each document becomes strict JSON wrapped under a DATA key, then
                                // converted to XML and written as plain text.
                                var jsDoc = (item as BsonDocument).ToJson(MONGO_JSON_SERIALIZER_SETTINGS);
                                string xml = Json.JsonToXml("{DATA: " + jsDoc + "}").OuterXml;
                                rp.WriteRAW(xml, "text/plain", false);
                                if (noOfDocumentsProcessed > maxNoDocsToProcess) break;



                                continue;
                            }

                            BsonDocument itemDoc = null;
                            BsonArray itemArray = null;

                            // An empty value means no linking column is added for this document.
                            string linkingIdValue = "";
                            if (useBranch1)
                            {
                                // A missing key path yields null and leaves the linking value
                                // empty; any other value is stored as its ToString text.
                                var keyPathValue = getValueFromPath(item as BsonDocument, _inputs.SubDocumentKeyPath) as BsonValue;
                                if (keyPathValue != null)
                                    linkingIdValue = (keyPathValue).ToString();

                                // The value at the sub-document path decides the shape: a document
                                // gives one row, an array gives one row per element, and anything
                                // else, including a missing path, skips the whole document.
                                var val = getValueFromPath(item as BsonDocument, _inputs.SubDocumentPath);
                                itemDoc = val as BsonDocument;
                                if (itemDoc == null)
                                {
                                    if (val is BsonArray)
                                    {
                                        itemArray = val as BsonArray;
                                    }
                                    else
                                        continue;
                                }
                            }
                            else
                            {
                                itemDoc = item as BsonDocument;
                            }

                            if (itemArray == null)
                            {
                                // The linking column is added before the field columns, so on the
                                // first such document it comes ahead of them.
                                if (!String.IsNullOrEmpty(linkingIdValue))
                                {
                                    addColumn(LINKING_ID_COL_NAME);
                                }

                                DataRow row = null;
                                if (sendData)
                                {
                                    row = dt.NewRow();
                                    dt.Rows.Add(row);

                                    if (!String.IsNullOrEmpty(linkingIdValue))
                                    {
                                        row[LINKING_ID_COL_NAME] = linkingIdValue;
                                    }
                                }

                                // Only top-level field names of the chosen document become
                                // columns; nested documents and arrays are not flattened into
                                // further columns.
                                foreach (var key in itemDoc.Names)
                                {
                                    var bsonValue = itemDoc[key];
                                    addColumn(key);

                                    if (sendData)
                                    {
                                        row[key] = bsonValue;
                                    }
                                }
                            }
                            else
                            {
                                // Example: an array of three documents yields three rows, each
                                // carrying the same linking value.
                                foreach (var obj in itemArray)
                                {
                                    DataRow row = null;
                                    if (sendData)
                                    {
                                        row = dt.NewRow();
                                        dt.Rows.Add(row);
                                    }

                                    if (!String.IsNullOrEmpty(linkingIdValue))
                                    {
                                        addColumn(LINKING_ID_COL_NAME);
                                        if (sendData)
                                        {
                                            row[LINKING_ID_COL_NAME] = linkingIdValue;
                                        }
                                    }


                                    if (obj is BsonDocument)
                                    {
                                        var doc = obj as BsonDocument;
                                        foreach (var key in doc.Names)
                                        {
                                            var bsonValue = doc[key];
                                            addColumn(key);

                                            if (sendData)
                                            {
                                                row[key] = bsonValue;
                                            }
                                        }
                                    }
                                    else if (obj is BsonValue)
                                    {
                                        addColumn(_inputs.SubDocumentPath);
                                        if (sendData)
                                        {
                                            row[_inputs.SubDocumentPath] = obj.ToString();
                                        }
                                    }
                                }
                            }

                            // The limit counts rows, not documents, so array expansion can
                            // overshoot it: with a limit of 10000, 9998 rows plus a five-element
                            // array gives a 10003-row table.
                            if (sendData && (dt.Rows.Count >= maxRowsPerDataTable || noOfDocumentsProcessed == maxNoDocsToProcess))
                            {
                                {
                                    rp.Write(dt);
                                    var oldDt = dt;
                                    dt = dt.Clone(); // replaces '= new DataTable(); but preserves column definitions
                                    dtColumns = dt.Columns;
                                    oldDt.Dispose();

                                    noOfTablesSentToOutput++;
                                    // Cancellation is checked after the write, so the table
                                    // already built is never lost when stopping here.
                                    if (prog.Cancelled) break;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }


                // Flushes the remainder; when the cap was hit exactly, the table was already
                // written and replaced by an empty clone, so nothing is written twice.
                if (sendData && dt.Rows.Count > 0)
                {
                    rp.Write(dt);
                    noOfTablesSentToOutput++;
                }

            };
            
            // The column pass runs first so the sending pass starts with the sampled columns
            // already defined on dt.
            createColumnsAndMaybeSend(false);
            dt.Rows.Clear();
            createColumnsAndMaybeSend(true);
        }

        /// <summary>
        /// Example: "order/items[1]/sku" takes the order document, element 1 of its items array,
        /// which must itself be a document, and then its sku value. Null is returned for a missing
        /// field, an indexed name that is not an array, an index past the end, or a non-document
        /// value before the last segment. An index too large for an int makes Int32.Parse throw an
        /// OverflowException.
        /// </summary>
        private object getValueFromPath(BsonDocument doc, string path)
        {
            string[] chunks = path.Split(SLASH);
            BsonDocument tempDoc = doc;
            BsonValue tempVal;
            for (int i = 0; i < chunks.Length; i++)
            {
                var pathPiece = chunks[i];
                var arrRegEx = Regex.Match(pathPiece, @"(.+)\[(\d+)\]");
                if (arrRegEx.Success)
                {
                    string pathPiecePart1Name = arrRegEx.Groups[1].Captures[0].Value;
                    int pathPiecePart2ArrayIndex = Int32.Parse(arrRegEx.Groups[2].Captures[0].Value);
                    if (!tempDoc.TryGetValue(pathPiecePart1Name, out tempVal)) return null;
                    if (!tempVal.IsBsonArray) return null;
                    // An index past the end of the array returns null.
                    if (pathPiecePart2ArrayIndex >= tempVal.AsBsonArray.Count) return null;
                    tempVal = tempVal.AsBsonArray[pathPiecePart2ArrayIndex];
                    // On the last segment the array element is returned whatever its type, so a
                    // path may end on a scalar or a nested array.
                    if (i == chunks.Length - 1)
                    {
                        return tempVal;
                    }
                    if (tempVal.IsBsonDocument)
                    {
                        tempDoc = tempVal.AsBsonDocument;
                    }
                    else
                        return null;
                }
                else
                {
                    if (!tempDoc.TryGetValue(pathPiece, out tempVal)) return null;
                    if (i == chunks.Length - 1)
                    {
                        return tempVal;
                    }
                    if (tempVal.IsBsonDocument)
                    {
                        tempDoc = tempVal.AsBsonDocument;
                    }
                    else
                        return null;
                }
            }

            return null;
        }

    }
}
