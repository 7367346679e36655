/*
 * Plain record of settable version strings and an update URL, with no logic.
 */
namespace APIConnectorWeb.ApiTypes
{
    public class API_AboutInfo
    {
        public string MonthYearVersion { get; set; }
        public string EngineVersion { get; set; }
        public string LatestVersion { get; set; }
        public string UpdateUrl { get; set; }
    }
}
