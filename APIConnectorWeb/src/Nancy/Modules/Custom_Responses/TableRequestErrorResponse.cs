using Nancy;
using Nancy.Responses;

namespace APIConnectorWeb.Nancy.Modules.Custom_Responses
{
    /// <summary>
    /// A refused or failed table request (load URL): the message as plain text with status 400, so
    /// the load script shows it as the reason its load failed.
    /// </summary>
    public class TableRequestErrorResponse : TextResponse
    {
        public TableRequestErrorResponse(string message) : base(message)
        {
            StatusCode = HttpStatusCode.BadRequest;
            Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
        }
    }
}
