/*
 * Exposes Amazon S3 buckets and objects as connector tables. PopulateTableSet declares the
 * parameters and tables, and picks a different set of authentication, listing and store tables
 * when HostServices.Environment.IsRunningIntegratedInSense is set. onRequestTable copies the
 * validated parameter values into an Inputs snapshot and dispatches on the table name. Every
 * request is built by AmazonRequestHelper inside a lambda handed to RetryRequestHelper. Listing
 * tables parse the XML responses through a namespace manager and follow continuation tokens page
 * by page, while object tables stream bytes or text to the request package, to a local file, or
 * into a PartHandler multipart upload.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using AmazonS3Connector.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using APIConnectorInterfaces.GrpcSupport;

namespace AmazonS3Connector {
    /// <summary>
    /// Connector whose tables map to S3 REST calls; per-request values live in Inputs objects,
    /// while the instance holds only the parameter definitions built in PopulateTableSet.
    /// </summary>
    public class AmazonS3Connector : APIConnectorBase {
        /// <summary>
        /// Table names used both when defining tables and in the dispatch switch; the other table
        /// names are string literals that must be kept identical in PopulateTableSet and
        /// onRequestTable by hand.
        /// </summary>
        internal const string List = "List";
        internal const string ListObjects = "ListObjects";
        internal const string WspList = "WspList";

        /// <summary>
        /// Separator that gives flat S3 keys a folder view: it is appended to the List table's
        /// directory and sent to BuildListUri so keys are grouped at the next '/'.
        /// </summary>
        private static readonly string KeyDelimiter = "/";

        /// <summary>
        /// The display name depends on the same integrated-mode flag that decides which tables
        /// PopulateTableSet declares.
        /// </summary>
        public override string Name => (HostServices.Environment.IsRunningIntegratedInSense) ? "Garvovex Amazon S3 Metadata Connector" : "Garvovex Amazon S3 Connector";

        public override string HelpUrl {
            get {
                return ConvertHelpIdToURL("helpid:AmazonS3_connector");
            }
        }

        /// <summary>
        /// Matches the version segment of ROOT_URI, the namespace that the XML parsing relies on.
        /// </summary>
        public override string APIVersion {
            get {
                return "2006-03-01";
            }
        }

        /// <summary>
        /// Parameter definitions created once in PopulateTableSet and attached to several tables;
        /// onRequestTable reads their CurrentValue on each request, so they stay null until
        /// PopulateTableSet has run.
        /// </summary>
        private ParameterSimple pAccessKey, pSecretKey, pRegion, pBucketName, pObjectKey, pDirectory, pPrefix, pMaxResults, pMaxLines, pLocalSaveFile, pUploadFile, pSseHeader, pStoreSseHeader;

        protected override void PopulateTableSet(TableSet ts) {
            pAccessKey = new ParameterSimple("accessKey") {
                Label = "Access Key",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.TextBox,
                Notes = "Amazon S3 access key.",
                Encrypted = true,
                IsConnectionParam = true
            };
            // OldKeys lets a value saved under the earlier key name still fill this parameter.
            pSecretKey = new ParameterSimple("secretKey") {
                OldKeys = new string[] { "secretKeyEncrypted" },
                Label = "Secret Key",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.TextBox,
                Notes = "Amazon S3 secret key.",
                Encrypted = true,
                IsConnectionParam = true
            };
            // us-east-1 is the default; CanAuthenticate and ListBuckets do not take this parameter
            // and always send their request to that region.
            pRegion = new ParameterSimple("region") {
                Label = "Region",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.DropDownList,
                DefaultValue = "us-east-1",
                InitialUIValue = "us-east-1",
                Notes = "Amazon S3 region code.",
                IsConnectionParam = true
            };
			 pRegion.SetPossibleValues(new PossibleParameterValue("af-south-1",      "Africa (Cape Town)"),
                                       new PossibleParameterValue("ap-east-1",       "Asia Pacific (Hong Kong)"),
                                       new PossibleParameterValue("ap-northeast-1",  "Asia Pacific (Tokyo)"),
                                       new PossibleParameterValue("ap-northeast-2",  "Asia Pacific (Seoul)"),
                                       new PossibleParameterValue("ap-northeast-3",  "Asia Pacific (Osaka-Local)"),
                                       new PossibleParameterValue("ap-south-1",      "Asia Pacific (Mumbai)"),
                                       new PossibleParameterValue("ap-southeast-1",  "Asia Pacific (Singapore)"),
                                       new PossibleParameterValue("ap-southeast-2",  "Asia Pacific (Sydney)"),
                                       new PossibleParameterValue("ca-central-1",    "Canada (Central)"),
                                       new PossibleParameterValue("cn-north-1",      "China (Beijing)"),
                                       new PossibleParameterValue("cn-northwest-1",  "China (Ningxia)"),
                                       new PossibleParameterValue("eu-central-1",    "EU (Frankfurt)"),
                                       new PossibleParameterValue("eu-north-1",      "EU (Stockholm)"),
                                       new PossibleParameterValue("eu-south-1",      "Europe (Milan)"),
                                       new PossibleParameterValue("eu-west-1",       "EU (Ireland)"),
                                       new PossibleParameterValue("eu-west-2",       "EU (London)"),
                                       new PossibleParameterValue("eu-west-3",       "EU (Paris)"),
                                       new PossibleParameterValue("me-south-1",      "Middle East (Bahrain)"),
                                       new PossibleParameterValue("sa-east-1",       "South America (São Paulo)"),
                                       new PossibleParameterValue("us-east-1",       "US East (N. Virginia)"),
                                       new PossibleParameterValue("us-east-2",       "US East (Ohio)"),
                                       new PossibleParameterValue("us-west-1",       "US West (N. California)"),
                                       new PossibleParameterValue("us-west-2",       "US West (Oregon)")
                                       );
            // Required on every bucket-level table; ListBuckets and CanAuthenticate do not take
            // it.
            pBucketName = new ParameterSimple("bucketName") {
                Label = "Bucket Name",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String,
                Notes = "The bucket name.",
                IsConnectionParam = true
            };
            pObjectKey = new ParameterSimple("objectKey") {
                Label = "Object Key",
                Type = eInputParameterType.String,
                Notes = "The object key (name)."
            };
            // Used only by the List table, which adds a trailing '/' when one is missing, so
            // 'SomeFolder' and 'SomeFolder/' give the same listing.
            pDirectory = new ParameterSimple("dir") {
                Label = "Directory",
                Type = eInputParameterType.String,
                Notes = "The relative 'directory path' (key prefix) in the specified S3 bucket e.g. 'SomeFolder/'. Leave empty for root. Note this is case sensitive."
            };
            pPrefix = new ParameterSimple("prefix") {
                Label = "Object Key Prefix",
                Type = eInputParameterType.String,
                Notes = "Limits the response to keys that begin with the specified prefix. You can use prefixes to separate a bucket into different groupings of keys."
            };
            // Caps results across all pages, not per page; the listing loops shrink the page size
            // or trim a page so the written total never exceeds it.
            pMaxResults = new ParameterSimple("maxResults") {
                Label = "Max results",
                Type = eInputParameterType.Integer,
                Minimum = 1,
                Maximum = 1000,
                Notes = "Max number of results (if you want to retrieve fewer than the default 1000 results)."
            };
            // Read by GetRawObjectAsText as the line cap across all of its batches.
            pMaxLines = new ParameterSimple("maxLines") {
                Label = "Max Lines",
                Type = eInputParameterType.Integer,
                Minimum = 1,
                Maximum = Int32.MaxValue,
                DefaultValue = string.Empty,
                Notes = "The maximum number of lines to get."
            };
            pLocalSaveFile = new ParameterSimple("localSaveFile") {
                Label = "Local save file",
                Type = eInputParameterType.String,
                Notes = "File to save to. If file exists it will be overwritten."
            };
            pUploadFile = new ParameterSimple("uploadFile") {
                Label = "File to upload",
                Type = eInputParameterType.String,
                Notes = "File to upload."
            };
            // Belongs to the Upload table, while pStoreSseHeader belongs to Store and the
            // integrated auth check and is marked as a connection parameter.
            pSseHeader = new ParameterSimple("sseHeader") {
                Label = "SSE header value",
                Type = eInputParameterType.String,
                Notes = "The value to send for the x-amz-server-side-encryption header for upload (PutObject) which may be required by some policy conditions for SSE encrypted buckets (for example, AES256, aws:kms)."
            };
            pStoreSseHeader = new ParameterSimple("storeSseHeader") {
                Label = "SSE header value (for use with STORE command only)",
                Type = eInputParameterType.String,
                Notes = "The value to send for the x-amz-server-side-encryption header for store (PutObject) which may be required by some policy conditions for SSE encrypted buckets (for example, AES256, aws:kms).",
                IsConnectionParam = true
            };

            // Outside integrated mode a single CanAuthenticate table checks credentials with a
            // bucket-less GET. In integrated mode two bucket-scoped tables check with a HEAD
            // request instead, and both share the same notes.
            if (!HostServices.Environment.IsRunningIntegratedInSense) {
                ts.AddTableDefinition("CanAuthenticate")
                    .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                    .AsRequired(pAccessKey, pSecretKey)
                    .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()) + " NOTE that internally this table makes a request to list all buckets - however depending on permissions and policies in S3 it is possible to have this table fail, but still be able to successfully run other tables. If you have very specific permissions and/or policies you should ignore failures here and try other tables.");
            } else {
                var notes = CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()) + " NOTE that internally this table makes a HEAD request to the specified bucket - this is useful to determine if a bucket exists and you have permission to access it.";
                ts.AddTableDefinition("CanAuthenticateMetadata")
                    .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                    .AsRequired(pAccessKey, pSecretKey)
                    .AsOptional(pRegion)
                    .AsRequired(pBucketName)
                    .SetNotes(notes);
                ts.AddTableDefinition("CanAuthenticateWsp")
                    .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                    .AsRequired(pAccessKey, pSecretKey)
                    .AsOptional(pRegion)
                    .AsRequired(pBucketName)
                    .AsOptional(pStoreSseHeader)
                    .SetNotes(notes);
            }

            // ListBuckets takes no region or bucket; onRequestTable sends it to us-east-1.
            ts.AddTableDefinition("ListBuckets")
                .AsRequired(pAccessKey, pSecretKey)
                .SetNotes("Returns a list of all buckets owned by the authenticated user.");

            ts.AddTableDefinition(List)
                .AsRequired(pAccessKey, pSecretKey)
                .AsOptional(pRegion)
                .AsRequired(pBucketName)
                .AsOptional(pDirectory, pMaxResults)
                .SetNotes("Returns the objects in a bucket using a directory/file paradigm. Note that this is for user convenience, the underlying API call and storage is S3 bucket/key based. You must have READ access to the bucket.");

            ts.AddTableDefinition(ListObjects)
                .AsRequired(pAccessKey, pSecretKey)
                .AsOptional(pRegion)
                .AsRequired(pBucketName)
                .AsOptional(pPrefix, pMaxResults)
                .SetNotes("Returns the objects in a bucket. You must have READ access to the bucket.");

            // WspList is declared only in integrated mode; it lists like List but uses a raw
            // prefix and no result cap.
            if (HostServices.Environment.IsRunningIntegratedInSense) {
                ts.AddTableDefinition(WspList)
                    .AsRequired(pAccessKey, pSecretKey)
                    .AsOptional(pRegion)
                    .AsRequired(pBucketName)
                    .AsOptional(pPrefix);
            }

            ts.AddTableDefinition("Metadata")
                .AsRequired(pAccessKey, pSecretKey)
                .AsOptional(pRegion)
                .AsRequired(pBucketName, pObjectKey)
                .SetNotes("Returns metadata for the object. You must have READ access to the object.");

            // The three object-reading tables share the same required inputs and differ in output:
            // raw bytes with a custom content type, CSV text with an optional line cap, or a file
            // on disk.
            ts.AddTableDefinition("GetRawObject")
                .AsRequired(pAccessKey, pSecretKey)
                .AsOptional(pRegion)
                .AsRequired(pBucketName, pObjectKey)
                .SetIsRaw(TableDefinition.eRawDataType.CustomContentType)
                .SetNotes("Returns an object from Amazon S3. You must have READ access to the object.");

            ts.AddTableDefinition("GetRawObjectAsText")
                .AsRequired(pAccessKey, pSecretKey)
                .AsOptional(pRegion)
                .AsRequired(pBucketName, pObjectKey)
                .AsOptional(pMaxLines)
                .SetIsRaw(TableDefinition.eRawDataType.CsvText)
                .SetNotes("Returns an object from Amazon S3. You must have READ access to the object.");

            ts.AddTableDefinition("SaveRawObjectToDisk")
                .AsRequired(pAccessKey, pSecretKey)
                .AsOptional(pRegion)
                .AsRequired(pBucketName, pObjectKey, pLocalSaveFile)
                .AddSpecialTableRequirements(eSpecialTableRequirement.SingleTableFunctionOnly)
                .SetNotes("Saves an object from Amazon S3 to disk. You must have READ access to the object.");

            // Upload reads a local file and pushes it through PartHandler; InProgressUploads is
            // declared alongside it to inspect uploads that were left incomplete.
            ts.AddTableDefinition("Upload")
                .AsRequired(pAccessKey, pSecretKey)
                .AsOptional(pRegion)
                .AsRequired(pBucketName, pObjectKey, pUploadFile)
                .AsOptional(pSseHeader)
                .AddSpecialTableRequirements(eSpecialTableRequirement.ExcludeFromSchemaEditor)
                .SetNotes("Uploads a file to Amazon S3. You must have WRITE permissions on a bucket to add an object to it. If the object already exists it will be overwritten. <strong>Please note</strong> this table uses multipart upload internally. If it does not complete successfully S3 will not assemble the parts and will not create any object. Therefore the parts remain in S3 and you pay for the parts that are stored in S3. <strong>It is strongly recommended to create a bucket lifecycle policy using the AbortIncompleteMultipartUpload action to minimise storage costs.</strong> You can use the InProgressUploads table to check for in progress uploads.");

            // Store is the integrated-mode counterpart of Upload: its data arrives through the raw
            // output channel instead of from a local file.
            if (HostServices.Environment.IsRunningIntegratedInSense) {
                ts.AddTableDefinition("Store")
                    .AsRequired(pAccessKey, pSecretKey)
                    .AsOptional(pRegion)
                    .AsRequired(pBucketName, pObjectKey)
                    .AsOptional(pStoreSseHeader)
                    .SetIsRaw(TableDefinition.eRawDataType.CustomContentType);
            }

            ts.AddTableDefinition("InProgressUploads")
                .AsRequired(pAccessKey, pSecretKey)
                .AsOptional(pRegion)
                .AsRequired(pBucketName)
                .SetNotes("Checks for in progress uploads. <strong>It is strongly recommended to create a bucket lifecycle policy using the AbortIncompleteMultipartUpload action to minimise storage costs.</strong>");
        }

        protected override void onRequestTable(RequestPackage r) {
            // Inputs is a per-request snapshot: values are copied inside the validation delegate,
            // so the rest of the method never reads the shared parameter fields.
            Inputs i = new Inputs();
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, delegate {
                i.region = pRegion.CurrentValue;
                i.accessKey = pAccessKey.CurrentValue;
                i.secretKey = pSecretKey.CurrentValue;
                i.bucketName = pBucketName.CurrentValue;
                i.objectKey = pObjectKey.CurrentValue;
                i.dir = pDirectory.CurrentValue;
                i.prefix = pPrefix.CurrentValue;
                i.maxResults = pMaxResults.CurrentValueAsInt();
                i.maxLines = pMaxLines.CurrentValueAsInt();
                i.localSaveFile = pLocalSaveFile.CurrentValue;
                i.uploadFile = pUploadFile.CurrentValue;
                i.sseHeader = pSseHeader.CurrentValue;
                i.storeSseHeader = pStoreSseHeader.CurrentValue;
            });

            // Each case must match a table name from PopulateTableSet exactly; any other name
            // raises APIConnectorUnsupportedTableException.
            switch (r.TableName) {
                case "CanAuthenticate":
                    // A GET with no bucket in us-east-1, which the table notes describe as listing
                    // all buckets; the integrated checks send a HEAD to the named bucket in the
                    // chosen region instead.
                    CanAuthenticate(r, i, null, "us-east-1", "GET");
                    break;
                case "CanAuthenticateMetadata":
                case "CanAuthenticateWsp":
                    CanAuthenticate(r, i, i.bucketName, i.region, "HEAD");
                    break;
                case "ListBuckets":
                    // Empty bucket and prefix, no cap and no list type; the Bucket elements of
                    // every page are written until IsTruncated is no longer true.
                    WriteLoopedTable(i, "us-east-1", "", null, "", null, r, "//ns:Bucket", SELS.AWS_ListBuckets);
                    break;
                case List:
                    string dir = i.dir;
                    // Example: dir 'Reports' becomes 'Reports/', so the listing covers keys under
                    // that folder and not a sibling key such as 'ReportsOld'; an empty dir stays
                    // empty and lists the bucket root.
                    if (!string.IsNullOrEmpty(dir) && !dir.EndsWith(KeyDelimiter)) dir += KeyDelimiter;
                    ListLoopedTable(i, i.region, i.bucketName, dir, i.maxResults, r, SELS.AWS_List);
                    break;
                case ListObjects:
                    // Passes the user prefix unchanged and listType 2 to BuildUri, and selects
                    // only Contents elements, so every matching key is returned with no folder
                    // grouping.
                    WriteLoopedTable(i, i.region, i.bucketName, i.maxResults, i.prefix, 2, r, "//ns:Contents", SELS.AWS_ListObjects);
                    break;
                case WspList:
                    // Unlike List, the prefix is used unchanged and no cap is applied, so all
                    // pages are read.
                    ListLoopedTable(i, i.region, i.bucketName, i.prefix, null, r, SELS.AWS_WspList);
                    break;
                case "Metadata":
                    Metadata(r, i);
                    break;
                case "GetRawObject":
                    // The object URI is built once here and captured by the request lambda; the
                    // listing loops instead rebuild their URI inside the lambda for each request.
                    string getObjectUri = AmazonRequestHelper.BuildUri(i.region, i.bucketName, r.TableName, i.objectKey, null, null, null, null);
                    GetRawObject(i, getObjectUri, r);
                    break;
                case "GetRawObjectAsText":
                    string getObjectUri2 = AmazonRequestHelper.BuildUri(i.region, i.bucketName, r.TableName, i.objectKey, null, null, null, null);
                    GetRawObjectAsText(i, getObjectUri2, r, i.maxLines);
                    break;
                case "SaveRawObjectToDisk":
                    string getObjectUri3 = AmazonRequestHelper.BuildUri(i.region, i.bucketName, r.TableName, i.objectKey, null, null, null, null);
                    SaveStream(i, getObjectUri3, r, i.localSaveFile);
                    break;
                case "Upload":
                    Upload(i, r);
                    break;
                case "Store":
                    Store(i, r);
                    break;
                case "InProgressUploads":
                    InProgressUploads(i, r);
                    break;

                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Runs the check through WriteStandardAuthTable. The lambda returns null when no problem
        /// was seen, or a 'StatusCode=...' string for a non-OK status. Bucket and region come from
        /// the caller, so the same code serves both the bucket-less GET and the bucket HEAD checks.
        /// </summary>
        private void CanAuthenticate(RequestPackage r, Inputs i, string bucketName, string region, string httpMethod) {
            base.WriteStandardAuthTable(r, () => {
                // The request is passed as a lambda so RetryRequestHelper builds it itself; the
                // response is disposed when the check returns.
                using (var resp = new RetryRequestHelper(
                    () => {
                        string reqUri = AmazonRequestHelper.BuildUri(region, bucketName, r.TableName, "", "", null, null, null);
                        return AmazonRequestHelper.BuildRequest(region, i.accessKey, i.secretKey, reqUri, httpMethod);
                    },
                    TrackAPICall, r.TableName, Logger).GetResponse()) {
                    // A null response counts as success here; only a non-null response with a
                    // status other than OK yields a message.
                    if (resp != null) {
                        var response = resp;
                        if(response.StatusCode != HttpStatusCode.OK) {
                            return string.Format("StatusCode={0}", response.StatusCode);
                        }
                    }
                }
                return null;
            });
        }

        /// <summary>
        /// Pages through an S3 list response and writes the nodes matching nodeSelector on each
        /// page, using the given selectors. maxValue is an overall cap. The request lambda captures
        /// the continuationToken and maxKeys variables rather than their values, so each page's
        /// request uses their current values.
        /// </summary>
        private void WriteLoopedTable(Inputs i, string region, string bucketName, int? maxValue, string prefix, int? listType, RequestPackage r, string nodeSelector, List<APIConnectorInterfaces.Tables_and_Data.Sels.Selector> sels) {
            int maxKeys = 1000;
            int totalResponses = 0;
            int pages = 0;
            string continuationToken = null;
            while (true) {
                pages++;
                if (maxValue.HasValue) {
                    // The page size shrinks to what is left of the cap. Example: maxValue 2500
                    // asks for 1000, 1000, then 500; maxValue 250 asks for 250, and the equality
                    // check below then stops the loop. Once the remainder reaches 0, no further
                    // request is sent.
                    maxKeys = Math.Min(maxKeys, maxValue.Value - totalResponses);
                    if (maxKeys == 0) break;
                }
                // The total is unknown in advance, so progress is set with zero counts and only
                // the page number in the message.
                r.Progress.Set(0, 0, $"Retrieving page {pages} of results");
                var rh = new RetryRequestHelper(
                    () => {
                        string reqUri = AmazonRequestHelper.BuildUri(region, bucketName, r.TableName, "", prefix, continuationToken, maxKeys, listType);
                        return AmazonRequestHelper.BuildRequest(region, i.accessKey, i.secretKey, reqUri, "GET");
                    },
                    TrackAPICall, r.TableName, Logger);
                // Tags the request with the table and page number.
                rh.SetTrackingInfo(TrackingInfo.TableAndPage(r.TableName, pages))   ;
                var xml = ""; 
                // The whole page is read into a string before parsing, and the response is
                // disposed before any rows are written.
                using (var resp = rh.GetResponse()) {
                    using (var sr = new StreamReader(resp.GetResponseStream())) {
                        xml = sr.ReadToEnd();
                    }
                }
                // LoadXml throws if the body is not well-formed XML; that exception leaves the
                // loop.
                var doc = Xml.CreateSafeXmlDocument();
                doc.LoadXml(xml);
                // Cancellation is checked after the page is downloaded but before it is written,
                // so a cancelled request drops that page.
                if (r.Progress.Cancelled) break;
                var nsmgr = GetNameSpaceManager(doc.NameTable);
                var nodeList = doc.SafeSelectNodes(nodeSelector, nsmgr);
                totalResponses += nodeList.Count;
                using (var dt = DataHelper.ConvertToDataTable(nodeList, sels, nsmgr)) {
                    r.Write(dt);
                }
                // The flag is compared case-insensitively; a missing IsTruncated node yields null
                // and ends the loop, as does a page that is not truncated.
                var isTruncated = doc.SelectSingleNode("//ns:IsTruncated", nsmgr)?.InnerText.ToLower() == "true";
                if (!isTruncated) break;
                // When maxValue is null this comparison is always false, so only IsTruncated ends
                // an uncapped listing.
                if (totalResponses == maxValue) break;
                // The token is read into the captured variable, so the next iteration's request
                // picks it up.
                continuationToken = doc.SelectSingleNode("//ns:NextContinuationToken", nsmgr)?.InnerText;
            }
        }

        /// <summary>
        /// Folder-style listing. It sends KeyDelimiter to BuildListUri so that keys sharing a path
        /// segment after the prefix come back as CommonPrefixes, and on each page it writes those
        /// folder entries ahead of the Contents object entries. The page size stays at 1000, so a
        /// cap is applied by trimming the combined node list rather than by asking for fewer keys.
        /// </summary>
        private void ListLoopedTable(Inputs i, string region, string bucketName, string prefix, int? maxValue, RequestPackage r, List<APIConnectorInterfaces.Tables_and_Data.Sels.Selector> sels) {
            int maxKeys = 1000;
            int totalResponses = 0;
            int pages = 0;
            string continuationToken = null;
            while (true) {
                pages++;
                r.Progress.Set(0, 0, $"Retrieving page {pages} of results");
                var rh = new RetryRequestHelper(
                    () => {
                        string reqUri = AmazonRequestHelper.BuildListUri(region, bucketName, prefix, KeyDelimiter, continuationToken, maxKeys);
                        return AmazonRequestHelper.BuildRequest(region, i.accessKey, i.secretKey, reqUri, "GET");
                    },
                    TrackAPICall, r.TableName, Logger);
                rh.SetTrackingInfo(TrackingInfo.TableAndPage(r.TableName, pages));
                var xml = "";
                using (var resp = rh.GetResponse()) {
                    using (var sr = new StreamReader(resp.GetResponseStream())) {
                        xml = sr.ReadToEnd();
                    }
                }
                var doc = Xml.CreateSafeXmlDocument();
                doc.LoadXml(xml);
                if (r.Progress.Cancelled) break;
                var nsmgr = GetNameSpaceManager(doc.NameTable);
                // Both selections come from the same page, and the same selectors in sels are
                // applied to folder and object nodes alike.
                var pageResults = doc.SafeSelectNodes("//ns:CommonPrefixes", nsmgr);
                var objectResults = doc.SafeSelectNodes("//ns:Contents", nsmgr);
                // Manually page the result
                var nodeList = new List<XmlNode>(pageResults.Count + objectResults.Count);
                nodeList.AddRange(pageResults);
                nodeList.AddRange(objectResults);
                if (maxValue.HasValue) {
                    // Compute the page size but bounding the number of results to the [total - read] results
                    var length = Math.Min(nodeList.Count, maxValue.Value - totalResponses);
                    nodeList = nodeList.Take(length).ToList();
                }
                // Only the nodes actually written are counted, so the equality test below stops
                // the loop once the cap is met.
                totalResponses += nodeList.Count;
                using (var dt = DataHelper.ConvertToDataTable(nodeList, sels, nsmgr)) {
                    r.Write(dt);
                }
                var isTruncated = doc.SelectSingleNode("//ns:IsTruncated", nsmgr)?.InnerText.ToLower() == "true";
                if (!isTruncated) break;
                if (totalResponses == maxValue) break;
                continuationToken = doc.SelectSingleNode("//ns:NextContinuationToken", nsmgr)?.InnerText;
            }
        }

        /// <summary>
        /// A HEAD on the object returns no body; the three columns are taken from the response
        /// headers and written as one row.
        /// </summary>
        private void Metadata(RequestPackage r, Inputs i) {
            using (var resp = new RetryRequestHelper(
                    () => {
                        string reqUri = AmazonRequestHelper.BuildUri(i.region, i.bucketName, r.TableName, i.objectKey, i.prefix, null, null, null);
                        return AmazonRequestHelper.BuildRequest(i.region, i.accessKey, i.secretKey, reqUri, "HEAD");
                    },
                    TrackAPICall, r.TableName, Logger).GetResponse()) {
                var resultDict = resp.Headers.EXT_ToDictionary();
                using (DataTable dt = DataHelper.CreateEmptyDataTable("LastModified", "Size", "ETag")) {
                    dt.Rows.Add(resultDict["Last-Modified"], resultDict["Content-Length"], resultDict["ETag"]);
                    r.WriteSingle(dt);
                }
            }
        }

        /// <summary>
        /// Streams the response body straight to the request package as the table's raw data, using
        /// WriteRawStreamNoPreview in the Preview environment and WriteRawStream otherwise.
        /// </summary>
        private void GetRawObject(Inputs i, string uri, RequestPackage r) {
            var resp = new RetryRequestHelper(
                () => AmazonRequestHelper.BuildRequest(i.region, i.accessKey, i.secretKey, uri, "GET"),
                TrackAPICall, r.TableName, Logger).GetResponse();
            if (r.Environment == eEnvironment.Preview) {
                r.WriteRawStreamNoPreview(resp);
            } else {
                r.WriteRawStream(resp);
            }
        }

        /// <summary>
        /// Downloads the object to saveFile and reports the outcome as one status row; every
        /// exception, including a denied path, is caught and written as an 'error' row rather than
        /// thrown.
        /// </summary>
        private void SaveStream(Inputs i, string uri, RequestPackage r, string saveFile) {
            var dt = new DataTable();
            dt.Columns.Add("status"); dt.Columns.Add("error_message");
            try {
                // The path check runs before any existing file is deleted, so a disallowed path is
                // never touched.
                HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(saveFile);
                if (File.Exists(saveFile))
                    File.Delete(saveFile);
                using (var resp = new RetryRequestHelper(
                    () => AmazonRequestHelper.BuildRequest(i.region, i.accessKey, i.secretKey, uri, "GET"),
                    TrackAPICall, r.TableName, Logger).GetResponse()) {
                    using (var source = resp.GetResponseStream()) {
                        var recordCount = 0;
                        var buffer = new byte[16384];
                        using (FileStream file = new FileStream(saveFile, FileMode.CreateNew)) {
                            var read = 0;
                            // Copies in 16 KB chunks; cancellation ends the loop after the current
                            // chunk, and recordCount totals bytes written, not records.
                            while ((read = source.Read(buffer, 0, buffer.Length)) > 0 && !r.Progress.Cancelled) {
                                recordCount += read;
                                file.Write(buffer, 0, read);
                            }
                            if (recordCount == 0) file.Write(new byte[0], 0, 0); // force the creation of the file
                        }
                    }
                }
                dt.Rows.Add("OK", string.Empty);
            } catch (Exception e1) {
                dt.Rows.Add("error", e1.Message);
            }
            r.WriteSingle(dt);
        }

        /// <summary>
        /// Reads the object as text and writes it in batches of up to arrSize lines, each batch a
        /// separate WriteRaw call. maxLinesTotal caps the total number of lines, and in Preview the
        /// byte total of the lines is also capped at maxBytes.
        /// </summary>
        private void GetRawObjectAsText(Inputs i, string uri, RequestPackage r, int? maxLinesTotal) {
            using (var resp = new RetryRequestHelper(
                () => AmazonRequestHelper.BuildRequest(i.region, i.accessKey, i.secretKey, uri, "GET"),
                TrackAPICall, r.TableName, Logger).GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream())) {
                var arrSize = 1000;
                var totalMax = 0;
                long totalSoFar = 0;
                var maxBytes = 1000000;  // 1mb should be fine for preview
                long bytes = 0;
                var more = true;
                while (more && !r.Progress.Cancelled) {
                    var lines = new string[arrSize];
                    var lineCount = 0;
                    for (var i2 = 0; i2 < arrSize; i2++) {
                        var line = reader.ReadLine();
                        if (line == null) {
                            more = false;
                            break;
                        }
                        if (maxLinesTotal != null && totalSoFar + i2 == maxLinesTotal) {
                            more = false;
                            break;
                        }
                        if (r.Environment == eEnvironment.Preview) {
                            // Bytes are counted with the reader's current encoding, excluding line
                            // breaks; the line that pushes the total past maxBytes is dropped,
                            // along with everything after it.
                            bytes += reader.CurrentEncoding.GetByteCount(line);
                            if (bytes > maxBytes) {
                                more = false;
                                break;
                            }
                        }
                        lines[i2] = line;
                        lineCount++;
                    }
                    if (lineCount > 0) {
                        // Every batch after the first starts with a newline, so the chunks join
                        // into continuous text with no trailing newline.
                        var csv = totalSoFar > 0 ? Environment.NewLine : string.Empty;
                        csv += string.Join(Environment.NewLine, lines, 0, lineCount);
                        r.WriteRaw(csv, "text/plain");
                    }
                    totalMax = Math.Max(lineCount, totalMax);
                    totalSoFar += lineCount;
                }
                // If we don't write anything - Sense seems to assume there are 
                // no fields and this causes the reload to fail
                if (totalSoFar == 0) r.WriteRaw(string.Empty, "text/plain");
            }
        }

        /// <summary>
        /// Validates the local file before the try block, so a disallowed or missing path throws to
        /// the caller instead of becoming a status row. The upload goes through PartHandler in the
        /// order Initiate, then WriteByteRange for each chunk, then Complete.
        /// </summary>
        private void Upload(Inputs i, RequestPackage r) {
            HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.uploadFile);
            if (!File.Exists(i.uploadFile)) {
                throw new APIConnectorException($"File '{i.uploadFile}' does not exist - please check the {pUploadFile.Label} parameter.", this);
            }
            using (var dt = new DataTable()) {
                dt.Columns.Add("status"); dt.Columns.Add("error_message");
                try {
                    // The SSE header comes from the Upload table's own parameter; Store passes
                    // storeSseHeader instead.
                    var partHandler = new PartHandler(i.region, i.bucketName, i.objectKey, i.accessKey, i.secretKey, i.sseHeader, r.TableName, TrackAPICall, Logger);
                    r.Progress.Set(1, 0, "initiating...");
                    partHandler.Initiate();
                    int defaultReadSize = 64 * 1024;
                    byte[] buffer = new byte[defaultReadSize];
                    long totalRead = 0;
                    long writeProgress = 0;
                    const int oneMeg = 1024 * 1024;
                    const int progressFreq = 5; // megs
                    using (FileStream source = Files.GetFileStreamEvenIfOpen(i.uploadFile)) {
                        long fullMegs = source.Length / oneMeg;
                        // This loop has no end-of-file test of its own. It ends only on
                        // cancellation or when WriteByteRange returns false, so at end of file the
                        // zero-byte read is also passed to WriteByteRange.
                        while (!r.Progress.Cancelled) {
                            var read = source.Read(buffer, 0, defaultReadSize);
                            if (!partHandler.WriteByteRange(buffer, read))
                                break;
                            totalRead += read;
                            long totalMegs = totalRead / oneMeg;
                            // Progress is updated every 5 whole megabytes. Example: a 23 MB file
                            // gives fullMegs 23, with updates at 5, 10, 15 and 20 MB; the counts
                            // are cast to int for the progress call.
                            if (totalMegs - writeProgress >= progressFreq) {
                                r.Progress.Set((int)fullMegs, (int)totalMegs, "uploading...");
                                writeProgress = totalMegs;
                            }
                        }
                    }
                    // On cancellation Complete is not called and no row is added, so the table is
                    // written with no rows.
                    if(!r.Progress.Cancelled) {
                        r.Progress.Set(1, 1, "completing...");
                        partHandler.Complete();
                        dt.Rows.Add("OK", string.Empty);
                    }
                } catch (APIConnectorException ace) {
                    dt.Rows.Add("error", ace.Message);
                } catch (Exception e1) {
                    // When FindAndParseWebException finds a web exception in e1, its summary
                    // string is reported; otherwise the plain exception message is used.
                    var e2 = WebExceptionDetails.FindAndParseWebException(e1);
                    var msg = e2 == null ? e1.Message : e2.GetAsSummaryString(", ", false);
                    dt.Rows.Add("error", msg);
                }
                r.WriteSingle(dt);
            }
        }

        /// <summary>
        /// Integrated-mode upload. The multipart upload is initiated at once, then a
        /// GrpcUploadHandler is written as the raw output, with callbacks that pass each received
        /// buffer in full to WriteByteRange and call Complete at the end. Unlike Upload, no status
        /// table is written and exceptions are not caught here.
        /// </summary>
        private void Store(Inputs i, RequestPackage r) {
            var partHandler = new PartHandler(i.region, i.bucketName, i.objectKey, i.accessKey, i.secretKey, i.storeSseHeader, r.TableName, TrackAPICall, Logger);
            partHandler.Initiate();
            var grpcUloadHandler = new GrpcUploadHandler(
                buffer => partHandler.WriteByteRange(buffer, buffer.Length),
                () => partHandler.Complete()
            );
            // Store returns right after handing over the handler; the write and complete callbacks
            // run whenever the handler invokes them.
            r.WriteRaw(grpcUloadHandler, "application/octet-stream");
        }

        /// <summary>
        /// Lists uploads that were started but not completed in the bucket, and writes the Upload
        /// elements of the first response page as a single table.
        /// </summary>
        private void InProgressUploads(Inputs i, RequestPackage r) {
            using (var resp = new RetryRequestHelper(
                    () => {
                        string reqUri = AmazonRequestHelper.BuildInProgressUploadsUri(i.region, i.bucketName);
                        return AmazonRequestHelper.BuildRequest(i.region, i.accessKey, i.secretKey, reqUri, "GET");
                    },
                    TrackAPICall, r.TableName, Logger).GetResponse()) {
                using (var sr = new StreamReader(resp.GetResponseStream())) {
                    var xml = sr.ReadToEnd();
                    var doc = Xml.CreateSafeXmlDocument();
                    doc.LoadXml(xml);
                    var nsmgr = GetNameSpaceManager(doc.NameTable);
                    // NB: Although the doc may mention truncated - this call doesn't support continuation in the traditional
                    // sense - a call to ListMultipartUploads with a NextUploadIdMarker parameter would be required,
                    // so only page 1 is returned.
                    var isTruncated = doc.SelectSingleNode("//ns:IsTruncated", nsmgr)?.InnerText.ToLower() == "true";
                    // Each Upload element becomes one row through the SELS.AWS_Uploads selectors.
                    var nodeList = doc.SafeSelectNodes("//ns:Upload", nsmgr);
                    using (var dt = DataHelper.ConvertToDataTable(nodeList, SELS.AWS_Uploads, nsmgr)) {
                        r.WriteSingle(dt);
                    }
                }
            }
        }

        /// <summary>
        /// XPath 1.0 cannot match elements in a default namespace without a prefix, so the 'ns'
        /// prefix is bound to ROOT_URI, and every selector in this class uses it.
        /// </summary>
        private static XmlNamespaceManager GetNameSpaceManager(XmlNameTable xmlNameTable) {
            var nsmgr = new XmlNamespaceManager(xmlNameTable);
            nsmgr.AddNamespace("ns", ROOT_URI);
            return nsmgr;
        }

        /// <summary>
        /// Columns whose text is parsed with the 'YYYY-MM-DD hh:mm:ss' pattern, from which
        /// GetAdditionalFields derives timestamp, date and time fields.
        /// </summary>
        private static readonly IList<string> DATE_COLS = new List<string>() { "LastModified", "Creation_Date" };

        /// <summary>
        /// Returns extra field expressions for date columns, or null when a column needs none.
        /// Positions are 1-based: left 10 takes the date, and mid from 12 for 8 characters takes
        /// the time, skipping the separator at position 11.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier) {
            if (tableName == "Metadata") {
                if (columnName == "LastModified") {
                    // The Metadata LastModified value is an HTTP header date that starts with a
                    // five-character day prefix such as 'Mon, '. Characters 6-25 hold day, month,
                    // year and time; 6-16 hold the date and 18-25 the time.
                    return new[] {
                        GetAdditionalFieldsHelper.Timestamp($"mid({columnName}, 6, 20)", "DD MMM YYYY hh:mm:ss", qualifier, columnName),
                        GetAdditionalFieldsHelper.Date($"mid({columnName}, 6, 11)", "DD MMM YYYY", qualifier, columnName),
                        GetAdditionalFieldsHelper.Time($"mid({columnName}, 18, 8)", "hh:mm:ss", qualifier, columnName)
                    };
                }
                // Metadata returns here for every other column, so the DATE_COLS check below never
                // applies to this table.
                return null;
            }

            if (DATE_COLS.Contains(columnName)) {
                return new[] {
                    GetAdditionalFieldsHelper.Timestamp($"{columnName}", "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date($"left({columnName}, 10)", "YYYY-MM-DD", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time($"mid({columnName}, 12, 8)", "hh:mm:ss", qualifier, columnName)
                };
            }
            return null;
        }

        /// <summary>
        /// Declares the single URL pattern that the connector needs network access to.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions() {
            return new SimpleRequiredPermissionsList().AddIfNotPresent("https://*s3*.amazonaws.com/*");
        }

        /// <summary>
        /// Reference links and the price band shown to users; they do not affect requests.
        /// </summary>
        public override IEnumerable<UsefulLink> GetAPITermsOfUse() {
            return UsefulLink.Single("AWS Service Terms", "https://aws.amazon.com/service-terms/");
        }

        public override IEnumerable<UsefulLink> GetAPIChangeLog() {
            return UsefulLink.Single("Amazon S3 release notes", "http://aws.amazon.com/releasenotes/Amazon-S3");
        }

        public override IEnumerable<UsefulLink> GetAPIDocs() {
            return UsefulLink.Single("Amazon S3 REST API", "http://docs.aws.amazon.com/AmazonS3/latest/API/APIRest.html");
        }

        public override IEnumerable<UsefulLink> GetAPIStatusPage() {
            return UsefulLink.Single("Amazon Web Services health dashboard", "http://status.aws.amazon.com/");
        }

        public override string GetRSSFeedForAPI() {
            return "http://feeds.feedburner.com/AmazonWebServicesBlog";
        }

        public override ePriceBand GetPriceBand() {
            return ePriceBand.Free;
        }

        /// <summary>
        /// Default namespace of the S3 XML responses, which GetNameSpaceManager binds to 'ns'.
        /// </summary>
        private const string ROOT_URI = "http://s3.amazonaws.com/doc/2006-03-01/";

        /// <summary>
        /// Plain holder for one request's parameter values, filled in onRequestTable and passed to
        /// every handler.
        /// </summary>
        private class Inputs {
            internal string region, accessKey, secretKey, bucketName, objectKey,
            dir, prefix, localSaveFile, uploadFile, sseHeader, storeSseHeader;
            internal int? maxResults, maxLines;
        }
    }
}
