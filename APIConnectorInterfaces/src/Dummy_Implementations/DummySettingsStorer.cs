#if !LIGHTWEIGHT_DLL
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System.Collections.Generic;

namespace APIConnectorInterfaces.Dummy_Implementations
{
    public class DummySettingsStorer : ISettingsStorer, ISettingsReader
    {
        private void log(string s)
        {
        }

        #region ISettingsStorer

        void ISettingsStorer.SaveSetting(string key, object obj)
        {
            log($"SaveSetting({key}, {obj})");
        }

        void ISettingsStorer.DeleteSetting(string key)
        {
            log($"DeleteSetting({key})");
        }

        void ISettingsStorer.DeleteAllSettings()
        {
            log($"DeleteAllSettings()");
        }

        #endregion ISettingsStorer

        #region ISettingsReader

        object ISettingsReader.GetSetting(string key)
        {
            log($"GetSetting({key})");
            return "";
        }

        IEnumerable<string> ISettingsReader.GetAllKeys()
        {
            log($"GetAllKeys()");
            return null;
        }

        object ISettingsReader.GetSetting(string key, object defaultValue)
        {
            log($"GetSetting({key}, {defaultValue})");
            return defaultValue;
        }

        #endregion ISettingsReader
    }
}
#endif
