namespace APIConnectorWeb.Nancy.PageModel
{
	/// <summary>
	/// Marks the models the HTML views are rendered with.
	/// </summary>
	public interface IPageModel
	{
	}
}
