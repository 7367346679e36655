using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;
using Nancy;

namespace APIConnectorWeb.Nancy.Modules
{
    /// <summary>
    /// Log details of a web request: the caller's IP and the URL with sensitive query values
    /// censored.
    /// </summary>
    public static class AdditionalInfoBuilder
    {
        public static AdditionalInfo FromContext(NancyContext context)
        {
            var request = context?.Request;
            var info = new AdditionalInfo();
            if (request == null)
                return info;
            return info
                .Add(AdditionalInfo.KEY_USERIP, request.UserHostAddress)
                .Add(AdditionalInfo.KEY_REQUEST_URL, StringHelpers.CensorCommonSensitiveUrlParams(request.Url?.ToString()));
        }
    }
}
