/*
 * Named link: display name and target as plain text.
 */
namespace APIConnectorWeb.ApiTypes
{
    public class API_UsefulLink
    {
        public string Name { get; set; }
        public string Link { get; set; }
    }
}
