using APIConnectorInterfaces.Helpers;
using Nancy;

namespace APIConnectorWeb.Nancy.Modules.Custom_Responses
{
    /// <summary>
    /// A 200 JSON response of the model (property names in camelCase, as Nancy's serializer writes
    /// them) that no browser or proxy may cache.
    /// </summary>
    public class UncachedAPIResponse : Response
    {
        internal const string JSON_CONTENT_TYPE = "application/json; charset=utf-8";

        public UncachedAPIResponse(object model) : this(Json.ToJson(model, true))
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

        internal static void AddNoCacheHeaders(Response r)
        {
            r.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
            r.Headers["Pragma"] = "no-cache";
            r.Headers["Expires"] = "0";
        }
    }
}
