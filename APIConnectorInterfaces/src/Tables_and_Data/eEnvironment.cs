/*
 * Values are DataRequest 0, WebUserInterface 1 and CLOUD 2. Server, SCRIPT and Desktop equal
 * DataRequest, and every other alias equals WebUserInterface, including SCRIPTING, so SCRIPT and
 * SCRIPTING are different values. No alias maps to CLOUD, and ToString may print any name that
 * shares a value.
 */
namespace APIConnectorInterfaces.Tables_and_Data
{
    public enum eEnvironment
    {
        DataRequest,
        WebUserInterface,
        /// Running in a cloud deployment, where raw data is streamed by the framework later.
        CLOUD = 2,
        Server = DataRequest,
        SCRIPT = DataRequest,
        Desktop = DataRequest,
        Preview = WebUserInterface,
        PREVIEW = WebUserInterface,
        eePreview = WebUserInterface,
        ENV_PREVIEW = WebUserInterface,
        Data_prev = WebUserInterface,
        SamplePreview = WebUserInterface,
        SensePreview = WebUserInterface,
        PreviewInSense = WebUserInterface,
        SEnse_GarvovexSense_Preview = WebUserInterface,
        SandboxHtmlPreview = WebUserInterface,
        TableEditor_PreviewRows = WebUserInterface,
        ENV_DATA_LOAD_EDITOR_PRELOAD = WebUserInterface,
        Sense = WebUserInterface,
        SenseHub = WebUserInterface,
        SenseConnector = WebUserInterface,
        SenseDesignTime = WebUserInterface,
        SenseDataLoad = WebUserInterface,
        Engine = WebUserInterface,
        Designer = WebUserInterface,
        GarvovexView = WebUserInterface,
        SCRIPTING = WebUserInterface,
        Uat = WebUserInterface
    }
}
