/*
 * Settings storage in two layers. ISettingsStorer adds saving and deleting to reading, and
 * IEncryptedSettingsStorer adds encrypted get and save on top of that.
 */
namespace APIConnectorInterfaces.Interfaces.Connector_Services
{
    public interface IEncryptedSettingsStorer : ISettingsStorer, ISettingsReader
    {
        object GetEncryptedSetting(string key);
        object GetEncryptedSetting(string key, object defaultValue);
        void SaveEncryptedSetting(string key, object obj);
    }

    public interface ISettingsStorer : ISettingsReader
    {
        void SaveSetting(string key, object obj);
        void DeleteSetting(string key);
        void DeleteAllSettings();
    }
}
