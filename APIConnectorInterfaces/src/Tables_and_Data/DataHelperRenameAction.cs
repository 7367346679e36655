using System;

namespace APIConnectorInterfaces.Tables_and_Data
{
    /// <summary>
    /// Key patchers for IDataHelper.ConvertJsonToXml.
    /// </summary>
    public static class DataHelperRenameAction
    {
        /// <summary>
        /// Leaves every JSON key as it is.
        /// </summary>
        public static readonly Func<string, string> NoRename = key => key;
    }
}
