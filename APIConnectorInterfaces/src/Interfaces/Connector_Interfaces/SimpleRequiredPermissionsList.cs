using System.Collections.Generic;
using System.Linq;

namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    /// <summary>
    /// An address (a '*' at the end stands for anything below it) that a connector calls.
    /// </summary>
    public class APIEndPoint
    {
        public string Url { get; }

        public APIEndPoint(string url)
        {
            Url = url;
        }
    }

    /// <summary>
    /// The endpoints a connector needs to reach, given as URLs.
    /// </summary>
    public class SimpleRequiredPermissionsList : IRequiredPermissions
    {
        private readonly List<APIEndPoint> _endPoints;

        public SimpleRequiredPermissionsList(params string[] urls)
        {
            _endPoints = urls.Select(u => new APIEndPoint(u)).ToList();
        }

        public SimpleRequiredPermissionsList AddIfNotPresent(string url)
        {
            if (!_endPoints.Any(e => e.Url == url))
                _endPoints.Add(new APIEndPoint(url));
            return this;
        }

        public SimpleRequiredPermissionsList AddIfNotPresent(params string[] urls)
        {
            foreach (var url in urls)
                AddIfNotPresent(url);
            return this;
        }

        public IList<APIEndPoint> GetAPIEndPoints() => _endPoints;
    }

    /// <summary>
    /// Quota details a connector can report about its API.
    /// </summary>
    public class APIQuotaInfo
    {
    }
}
