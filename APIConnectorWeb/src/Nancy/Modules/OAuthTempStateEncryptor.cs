/*
 * Holds a single AES encryptor, built once from a constant key when the class is first used, and
 * hands that same instance to every caller of Get.
 */
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.MiscHelpers;
using APIConnectorWeb.Nancy.Modules.Custom_Responses;
using APIConnectorWeb.Nancy.PageModel;
using Nancy;
using Nancy.Security;

namespace APIConnectorWeb.Nancy.Modules
{
    public class OAuthTempStateEncryptor
    {
        private const string Key = "sta_tmp_1:REPLACE_WITH_ENCRYPTION_KEY";
        /// <summary>
        /// Static readonly, so all callers share one encryptor and the same key.
        /// </summary>
        private static readonly IEncryptor Encryptor = new AesEncryption(Key);

        public static IEncryptor Get()
        {
            return Encryptor;
        }
    }


}
