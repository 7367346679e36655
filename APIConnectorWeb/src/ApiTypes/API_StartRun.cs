/*
 * Immutable id of a started run, returned to the caller.
 */
namespace APIConnectorWeb.ApiTypes
{
    public class API_StartRun
    {
        private readonly string _id;

        public string Id => _id;

        public API_StartRun(string id)
        {
            _id = id;
        }
    }
}
