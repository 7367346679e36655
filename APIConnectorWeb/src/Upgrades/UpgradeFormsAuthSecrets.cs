using APIConnectorInterfaces.Helpers;
using APIConnectorWeb.Services.Deploy;

namespace APIConnectorWeb.Upgrades
{
    /// <summary>
    /// Under forms authentication, gives the cookie encryption and signing passphrases random
    /// values when deploy.config leaves them empty, and writes them back to the file, so no two
    /// installations share them.
    /// </summary>
    public class UpgradeFormsAuthSecrets : IUpgrade
    {
        private const int PASSPHRASE_LENGTH = 32;

        private readonly Deploy _deploy;

        public UpgradeFormsAuthSecrets(Deploy deploy)
        {
            _deploy = deploy;
        }

        public bool Execute()
        {
            if (_deploy.Auth.Type != eAuthType.FormsAuthentication)
                return false;

            var forms = _deploy.Auth.FormsAuthentication ?? (_deploy.Auth.FormsAuthentication = new FormsAuthentication());
            var crypto = forms.CryptographyConfiguration ?? (forms.CryptographyConfiguration = new CryptographyConfiguration());
            if (!string.IsNullOrEmpty(crypto.RijndaelEncryptionProvider_Passphrase) && !string.IsNullOrEmpty(crypto.DefaultHmacProvider_Passphrase))
                return false;

            var encryptionPassphrase = string.IsNullOrEmpty(crypto.RijndaelEncryptionProvider_Passphrase)
                ? Security.GenerateNonce(PASSPHRASE_LENGTH) : crypto.RijndaelEncryptionProvider_Passphrase;
            var hmacPassphrase = string.IsNullOrEmpty(crypto.DefaultHmacProvider_Passphrase)
                ? Security.GenerateNonce(PASSPHRASE_LENGTH) : crypto.DefaultHmacProvider_Passphrase;

            // Written first, so the values in use are always the ones in the file.
            DeployHelper.SaveFormsAuthSecrets(encryptionPassphrase, hmacPassphrase, _deploy.LoadPath);
            crypto.RijndaelEncryptionProvider_Passphrase = encryptionPassphrase;
            crypto.DefaultHmacProvider_Passphrase = hmacPassphrase;
            return true;
        }
    }
}
