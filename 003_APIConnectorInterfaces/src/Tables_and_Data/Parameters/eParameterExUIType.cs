namespace APIConnectorInterfaces.Tables_and_Data.Parameters
{
    /// <summary>
    /// Input control used for a parameter in the UI.
    /// </summary>
    public enum eParameterExUIType
    {
        SingleLineInput,
        DropDown,
        DropDownWhichAllowsText,
        PasswordInput,
        MultiLineTextBox,
        CheckedList,
        FileUpload
    }
}
