namespace APIConnectorWeb.Nancy.PageModel
{
	/// <summary>
	/// Model of login.html: the theme and the message of a failed attempt ("" when none).
	/// </summary>
	public class LoginPageModel : IPageModel
	{
		public string Theme;
		public string Error;

		public LoginPageModel(string theme, string error)
		{
			Theme = theme;
			Error = error;
		}
	}
}
