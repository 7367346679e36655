// STAND-IN, not the real library. Microsoft.Xrm.Tooling.Connector (CrmServiceClient) is served by no package
// feed here, and Dynamics CRM is a server that cannot be had. This file holds only what MSCRMConnector
// calls: the connection-string constructor, OrganizationWebProxyClient, OrganizationServiceProxy and
// LastCrmError. The organisation service it hands out is a plain stand-in over records kept in a JSON file:
// it GETs {Url}/XRMServices/2011/Organization.svc (through the process's proxy, so the API stand-in answers
// it from DATA/<host>/XRMServices/2011/Organization.svc/GET.json) and executes WhoAmI, RetrieveVersion,
// FetchXmlToQueryExpression and RetrieveMultiple (FetchExpression: attributes or all-attributes, filter
// conditions eq/ne/null/not-null, order, page/count/paging-cookie) over those records. It does not sign in:
// the connection string's credentials are not checked. The file looks like:
//   { "WhoAmI": { "UserId": "<guid>", "BusinessUnitId": "<guid>", "OrganizationId": "<guid>" },
//     "Version": "9.2.0.0",
//     "Records": { "account": [ { "accountid": "<guid>", "name": "Fourth Coffee", "numberofemployees": 120,
//         "revenue": { "Money": 1000.5, "Formatted": "$1,000.50" },
//         "industrycode": { "OptionSetValue": 1, "Formatted": "Accounting" },
//         "primarycontactid": { "EntityReference": "contact", "Id": "<guid>", "Name": "Yvonne McKay" } } ] } }
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json.Linq;

namespace Microsoft.Xrm.Tooling.Connector
{
    public class CrmServiceClient
    {
        private static readonly string[] UrlKeys = { "ServiceUri", "Service Uri", "Url", "Server" };

        /// <summary>
        /// Reads the records of the organisation named by the connection string's Url; on failure
        /// LastCrmError says why and no service is handed out.
        /// </summary>
        public CrmServiceClient(string crmConnectionString)
        {
            try
            {
                var url = (crmConnectionString ?? "").Split(';')
                    .Select(part => part.Split(new[] { '=' }, 2))
                    .Where(pair => pair.Length == 2 && UrlKeys.Contains(pair[0].Trim(), StringComparer.OrdinalIgnoreCase))
                    .Select(pair => pair[1].Trim())
                    .FirstOrDefault();
                if (string.IsNullOrEmpty(url))
                    throw new ArgumentException("The connection string names no Url.");
                OrganizationWebProxyClient = new StandInOrganizationService(url.TrimEnd('/') + "/XRMServices/2011/Organization.svc");
            }
            catch (Exception ex)
            {
                LastCrmError = "Unable to connect to CRM: " + ex.Message;
            }
        }

        public StandInOrganizationService OrganizationWebProxyClient { get; }

        /// <summary>
        /// Always null: the stand-in hands out only OrganizationWebProxyClient.
        /// </summary>
        public OrganizationServiceProxy OrganizationServiceProxy => null;

        public string LastCrmError { get; }
    }

    /// <summary>
    /// The organisation service stand-in (see the top of this file).
    /// </summary>
    public class StandInOrganizationService : IOrganizationService
    {
        private readonly JObject _data;

        internal StandInOrganizationService(string recordsUrl)
        {
            var request = (HttpWebRequest)WebRequest.Create(recordsUrl);
            request.Accept = "application/json";
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                _data = JObject.Parse(reader.ReadToEnd());
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            var response = new OrganizationResponse();
            if (request is WhoAmIRequest)
            {
                response = new WhoAmIResponse();
                foreach (var key in new[] { "UserId", "BusinessUnitId", "OrganizationId" })
                    response.Results[key] = Guid.Parse((string)_data["WhoAmI"][key]);
            }
            else if (request is RetrieveVersionRequest)
            {
                response = new RetrieveVersionResponse();
                response.Results["Version"] = (string)_data["Version"];
            }
            else if (request is FetchXmlToQueryExpressionRequest toQuery)
            {
                var fetchEntity = FetchEntity(toQuery.FetchXml);
                // Only the entity name and the columns are carried into the QueryExpression; the
                // fetch's filters and orders are left out, whereas the real service converts the
                // whole fetch.
                var query = new QueryExpression((string)fetchEntity.Attribute("name"));
                query.ColumnSet = fetchEntity.Element("all-attributes") != null
                    ? new ColumnSet(true)
                    : new ColumnSet(fetchEntity.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray());
                response = new FetchXmlToQueryExpressionResponse();
                response.Results["Query"] = query;
            }
            else if (request is RetrieveMultipleRequest retrieve)
            {
                response = new RetrieveMultipleResponse();
                response.Results["EntityCollection"] = RetrieveMultiple(retrieve.Query);
            }
            else
            {
                throw new NotSupportedException("The organisation service stand-in does not execute " + request.GetType().Name + ".");
            }
            return response;
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // A QueryExpression, such as the one FetchXmlToQueryExpression returns above, throws
            // here, whereas the real service runs QueryExpression queries as well.
            var fetch = query as FetchExpression ?? throw new NotSupportedException("The organisation service stand-in executes only FetchExpression queries.");
            var fetchEntity = FetchEntity(fetch.Query);
            var root = fetchEntity.Parent;
            string entityName = (string)fetchEntity.Attribute("name");
            var records = _data["Records"]?[entityName] as JArray
                ?? throw new InvalidOperationException("The entity with a name = '" + entityName + "' was not found in the MetadataCache.");
            string primaryId = entityName + "id";

            IEnumerable<JObject> rows = records.Cast<JObject>();
            foreach (var condition in fetchEntity.Elements("filter").Elements("condition"))
                rows = rows.Where(row => Matches(row[(string)condition.Attribute("attribute")], (string)condition.Attribute("operator"), (string)condition.Attribute("value")));
            foreach (var order in fetchEntity.Elements("order").Reverse())
            {
                string attribute = (string)order.Attribute("attribute");
                // Sort keys are compared as ordinal text, so numbers are ordered as text:
                // ascending, 120 comes before 9 because "1" sorts before "9", whereas the real
                // service orders numbers by value.
                rows = (string)order.Attribute("descending") == "true"
                    ? rows.OrderByDescending(row => SortKey(row[attribute]), StringComparer.Ordinal)
                    : rows.OrderBy(row => SortKey(row[attribute]), StringComparer.Ordinal);
            }
            var all = rows.ToList();

            // Only the page and count attributes choose the page, and a paging-cookie attribute in
            // the fetch is not read, whereas the real service uses the cookie to carry on after
            // its last record.
            int page = (int?)root.Attribute("page") ?? 1;
            int count = (int?)root.Attribute("count") ?? 5000;
            var pageRows = all.Skip((page - 1) * count).Take(count).ToList();
            var names = fetchEntity.Element("all-attributes") != null
                ? null
                : new HashSet<string>(fetchEntity.Elements("attribute").Select(a => (string)a.Attribute("name"))) { primaryId };

            var collection = new EntityCollection(pageRows.Select(row => ToEntity(entityName, primaryId, row, names)).ToList())
            {
                EntityName = entityName,
                MoreRecords = (page - 1) * count + pageRows.Count < all.Count,
                TotalRecordCount = (string)root.Attribute("returntotalrecordcount") == "true" ? all.Count : -1
            };
            if (collection.MoreRecords)
            {
                collection.PagingCookie = new XElement("cookie", new XAttribute("page", page),
                    new XElement(primaryId, new XAttribute("last", (string)pageRows.Last()[primaryId] ?? ""), new XAttribute("first", (string)pageRows.First()[primaryId] ?? ""))).ToString(SaveOptions.DisableFormatting);
            }
            return collection;
        }

        /// <summary>
        /// The fetch's entity element; elements the stand-in cannot execute are refused.
        /// </summary>
        private static XElement FetchEntity(string fetchXml)
        {
            var entity = XElement.Parse(fetchXml).Element("entity") ?? throw new InvalidOperationException("The FetchXML has no entity element.");
            var unsupported = entity.Elements().FirstOrDefault(e => !new[] { "attribute", "all-attributes", "filter", "order" }.Contains(e.Name.LocalName))
                ?? entity.Elements("filter").Elements().FirstOrDefault(e => e.Name.LocalName != "condition");
            if (unsupported != null)
                throw new NotSupportedException("The organisation service stand-in does not execute <" + unsupported.Name.LocalName + ">.");
            return entity;
        }

        private static bool Matches(JToken value, string op, string expected)
        {
            string actual = value == null || value.Type == JTokenType.Null ? null : SortKey(value);
            switch (op)
            {
                case "eq": return actual != null && string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                case "ne": return !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                case "null": return actual == null;
                case "not-null": return actual != null;
                default: throw new NotSupportedException("The organisation service stand-in does not execute the condition operator '" + op + "'.");
            }
        }

        /// <summary>
        /// The value a condition or order compares: an option's or money's number, a lookup's id,
        /// else the value as text.
        /// </summary>
        private static string SortKey(JToken value)
        {
            if (value is JObject o)
                value = o["OptionSetValue"] ?? o["Money"] ?? o["Id"];
            return value == null ? "" : Convert.ToString(((JValue)value).Value, CultureInfo.InvariantCulture);
        }

        private static Entity ToEntity(string entityName, string primaryId, JObject row, HashSet<string> names)
        {
            var entity = new Entity(entityName);
            if (row[primaryId] != null)
                entity.Id = Guid.Parse((string)row[primaryId]);
            foreach (var property in row.Properties().Where(p => p.Value.Type != JTokenType.Null && (names == null || names.Contains(p.Name))))
            {
                if (property.Value is JObject o)
                {
                    if (o["Money"] != null)
                        entity.Attributes[property.Name] = new Money((decimal)o["Money"]);
                    else if (o["OptionSetValue"] != null)
                        entity.Attributes[property.Name] = new OptionSetValue((int)o["OptionSetValue"]);
                    else if (o["EntityReference"] != null)
                        entity.Attributes[property.Name] = new EntityReference((string)o["EntityReference"], Guid.Parse((string)o["Id"])) { Name = (string)o["Name"] };
                    if (o["Formatted"] != null)
                        entity.FormattedValues[property.Name] = (string)o["Formatted"];
                }
                else if (property.Name == primaryId)
                    entity.Attributes[property.Name] = entity.Id;
                else if (property.Value.Type == JTokenType.Integer)
                    entity.Attributes[property.Name] = (int)property.Value;
                else if (property.Value.Type == JTokenType.Float)
                    entity.Attributes[property.Name] = (decimal)property.Value;
                else if (property.Value.Type == JTokenType.Date)
                    entity.Attributes[property.Name] = ((DateTime)property.Value).ToUniversalTime();
                else
                    entity.Attributes[property.Name] = ((JValue)property.Value).Value;
            }
            return entity;
        }

        /// <summary>
        /// Create, Retrieve, Update, Delete, Associate and Disassociate all throw in this stub,
        /// whereas the real organisation service carries them out on the server.
        /// </summary>
        public Guid Create(Entity entity) => throw NotExecuted();
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) => throw NotExecuted();
        public void Update(Entity entity) => throw NotExecuted();
        public void Delete(string entityName, Guid id) => throw NotExecuted();
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => throw NotExecuted();
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => throw NotExecuted();

        private static NotSupportedException NotExecuted() => new NotSupportedException("The organisation service stand-in executes only WhoAmI, RetrieveVersion, FetchXmlToQueryExpression and RetrieveMultiple.");
    }
}
