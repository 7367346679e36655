/*
 * Reports whether deleting all connector settings succeeded.
 */
namespace APIConnectorWeb.ApiTypes
{
    public class API_DeleteAllConnectorSettingsResult
    {
        public bool Deleted { get; set; }
    }
}
