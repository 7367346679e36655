/*
 * Immutable pair of deployment configuration text and a path, both fixed at construction.
 */
namespace APIConnectorWeb.ApiTypes
{
    public class API_DeployConfig
    {
        private readonly string _deployConfig;
        private readonly string _path;

        public string DeployConfig => _deployConfig;

        public string Path => _path;

        public API_DeployConfig(string deployConfig, string path)
        {
            _deployConfig = deployConfig;
            _path = path;
        }
    }
}
