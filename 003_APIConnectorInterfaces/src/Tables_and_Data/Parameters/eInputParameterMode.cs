namespace APIConnectorInterfaces.Tables_and_Data.Parameters
{
    /// <summary>
    /// Where a parameter value is looked up: the URL, settings, or both.
    /// </summary>
    public enum eInputParameterMode
    {
        OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        TryUrlFallBackOnSettings,
        TrySettingsOnly
    }
}
