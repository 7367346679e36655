/*
 * Three modes, numbered 0 to 2. The other names are aliases: for example, BODY and Never both
 * equal DontInclude (1), and Default equals None (0).
 */
namespace APIConnectorInterfaces.Tables_and_Data.Parameters
{
    public enum eIncludeInAdditionalUrlParametersMode
    {
        None,
        DontInclude,
        OnlyIncludeIfNotDefault,
        INCLUDE_IN_QUERYSTRING_AND_IN_CACHING_SERVICE = None,
        IncludeParameterValue = None,
        QUERY_PARAMETER_TOKEN = None,
        Default = None,
        Optional = None,
        Never = DontInclude,
        BODY = DontInclude,
        AlwaysWithNoSendIfDefault = OnlyIncludeIfNotDefault,
        OnlyIfParameterSetIsConfigured = OnlyIncludeIfNotDefault
    }
}
