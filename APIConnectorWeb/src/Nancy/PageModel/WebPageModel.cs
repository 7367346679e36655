/*
 * Carries the values a page view reads: theme, signed-in user, logout and admin flags, and the
 * current connector's names.
 */
using System;

namespace APIConnectorWeb.Nancy.PageModel
{
	public class WebPageModel : IPageModel
	{
		public string Theme;
		public Users.NancyUser User;
		public bool ShowLogout;
		public bool IsAdmin;
		public string ConnectorId;
		public string ConnectorFriendlyName;
		public string ConnectorFriendlyNameTruncated;
		/// <summary>
		/// True only when ConnectorFriendlyName holds text; the truncated name plays no part.
		/// </summary>
		public bool HasBannerTitle { get { return !String.IsNullOrEmpty(ConnectorFriendlyName); } }

		public bool MinifyJs = true;
	}
}
