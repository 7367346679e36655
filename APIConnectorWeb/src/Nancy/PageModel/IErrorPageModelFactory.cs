/*
 * Builds an error page model for a URL from a status code or a message.
 */
using Nancy;

namespace APIConnectorWeb.Nancy.PageModel
{
    public interface IErrorPageModelFactory
    {
        ErrorPageModel Create(Url url, HttpStatusCode statusCode);
        ErrorPageModel Create(Url url, string error);
    }
}
