using Nancy;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace APIConnectorWeb.Nancy.Modules.Custom_Responses
{
    /// <summary>
    /// A 200 JSON response of the model that no browser or proxy may cache. Property names are
    /// written in camelCase, as Nancy's serializer writes them; dictionary keys (row values keyed
    /// by column name) stay as they are.
    /// </summary>
    public class UncachedAPIResponse : Response
    {
        internal const string JSON_CONTENT_TYPE = "application/json; charset=utf-8";

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() }
        };

        public UncachedAPIResponse(object model) : this(ToJson(model))
        {
        }

        private UncachedAPIResponse(string json)
        {
            ContentType = JSON_CONTENT_TYPE;
            Contents = TextWriter(json);
            AddNoCacheHeaders(this);
        }

        /// <summary>
        /// "[]": for lists that are always empty.
        /// </summary>
        public static UncachedAPIResponse CreateEmptyArrayResponse() => new UncachedAPIResponse("[]");

        internal static string ToJson(object model) => JsonConvert.SerializeObject(model, Formatting.None, Settings);

        internal static void AddNoCacheHeaders(Response r)
        {
            r.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
            r.Headers["Pragma"] = "no-cache";
            r.Headers["Expires"] = "0";
        }
    }
}
