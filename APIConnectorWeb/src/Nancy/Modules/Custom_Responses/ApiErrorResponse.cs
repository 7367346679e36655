using Nancy;

namespace APIConnectorWeb.Nancy.Modules.Custom_Responses
{
    /// <summary>
    /// An API failure as JSON ({errorMessage, additionalUserMessage, userMessage}), 500 unless the
    /// caller sets another StatusCode. Never cached.
    /// </summary>
    public class ApiErrorResponse : Response
    {
        public ApiErrorResponse(string errorMessage, string additionalUserMessage, string userMessage)
        {
            StatusCode = HttpStatusCode.InternalServerError;
            ContentType = UncachedAPIResponse.JSON_CONTENT_TYPE;
            Contents = TextWriter(UncachedAPIResponse.ToJson(new { errorMessage, additionalUserMessage, userMessage }));
            UncachedAPIResponse.AddNoCacheHeaders(this);
        }
    }
}
