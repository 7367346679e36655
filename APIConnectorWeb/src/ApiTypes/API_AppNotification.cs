/*
 * Plain record of an app notification: version text, title and description.
 */
namespace APIConnectorWeb.ApiTypes
{
    public class API_AppNotification
    {
        public string Versions { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }
}
