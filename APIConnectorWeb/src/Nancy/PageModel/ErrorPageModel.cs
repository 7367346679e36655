namespace APIConnectorWeb.Nancy.PageModel
{
	/// <summary>
	/// Model of error_user.html: what went wrong and the address asked for.
	/// </summary>
	public class ErrorPageModel : IPageModel
	{
		public string Url;
		public int StatusCode;
		public string Error;
	}
}
