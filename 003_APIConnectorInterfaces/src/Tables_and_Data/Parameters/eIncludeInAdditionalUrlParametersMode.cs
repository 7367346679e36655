namespace APIConnectorInterfaces.Tables_and_Data.Parameters
{
    /// <summary>
    /// Controls whether a parameter appears in additional URL parameters.
    /// </summary>
    public enum eIncludeInAdditionalUrlParametersMode
    {
        None,
        DontInclude,
        OnlyIncludeIfNotDefault
    }
}
