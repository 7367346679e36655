namespace APIConnectorInterfaces.Tables_and_Data
{
    /// <summary>
    /// Whether a call comes from a data request or the web UI.
    /// </summary>
    public enum eEnvironment
    {
        DataRequest,
        WebUserInterface
    }
}
