/*
 * Three lookup modes, numbered 0 to 2: OnlyTryUrlInWebServerOnlyTrySettingsInUI,
 * TryUrlFallBackOnSettings and TrySettingsOnly. Every later name is an alias. Most of them equal
 * 0, so Required and Optional are the same value and code cannot tell them apart. hidden and
 * SCRIPT_AND_CONNECTION_PARAMETER equal 1, and GLOBAL equals 2.
 */
namespace APIConnectorInterfaces.Tables_and_Data.Parameters
{
    public enum eInputParameterMode
    {
        OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        TryUrlFallBackOnSettings,
        TrySettingsOnly,
        /// <summary>
        /// Enum.ToString on value 0 may print any of the names that share it.
        /// </summary>
        Optional = OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        OPTIONAL = OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        optional = OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        Required = OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        REQUIRED = OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        required = OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        Simple = OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        QUERY = OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        Mandatory = OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        SingleValue = OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        OptionalDefaultEmpty = OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        None = OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        Search = OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        SINGLE = OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        REQUIRED_MOST_RECENT_IS_DEFAULT = OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        Input = OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        RequiredConnStr = OnlyTryUrlInWebServerOnlyTrySettingsInUI,
        SCRIPT_AND_CONNECTION_PARAMETER = TryUrlFallBackOnSettings,
        hidden = TryUrlFallBackOnSettings,
        GLOBAL = TrySettingsOnly
    }
}
