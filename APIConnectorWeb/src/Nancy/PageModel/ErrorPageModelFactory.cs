using Nancy;

namespace APIConnectorWeb.Nancy.PageModel
{
	public class ErrorPageModelFactory : IErrorPageModelFactory
	{
		/// <summary>
		/// For example 404 gives the error "404 - Not Found".
		/// </summary>
		public ErrorPageModel Create(Url url, HttpStatusCode statusCode)
		{
			var name = System.Text.RegularExpressions.Regex.Replace(statusCode.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
			return new ErrorPageModel { Url = url?.ToString(), StatusCode = (int)statusCode, Error = $"{(int)statusCode} - {name}" };
		}

		/// <summary>
		/// A message for the user; the status stays 200 as the page itself is served.
		/// </summary>
		public ErrorPageModel Create(Url url, string error)
		{
			return new ErrorPageModel { Url = url?.ToString(), StatusCode = (int)HttpStatusCode.OK, Error = error };
		}
	}
}
