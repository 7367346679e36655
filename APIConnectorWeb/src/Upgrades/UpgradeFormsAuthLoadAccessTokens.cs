using System.IO;
using System.Linq;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;
using APIConnectorWeb.MiscHelpers;
using APIConnectorWeb.Nancy.Users;
using APIConnectorWeb.Services.Deploy;

namespace APIConnectorWeb.Upgrades
{
    /// <summary>
    /// Under forms authentication with the file-based users provider, gives every user without a
    /// load access token (needed in load URLs, and required by the users file check) a random one,
    /// editing only those elements of the users file.
    /// </summary>
    public class UpgradeFormsAuthLoadAccessTokens : IUpgrade
    {
        private readonly string _appRoot;
        private readonly Deploy _deploy;

        public UpgradeFormsAuthLoadAccessTokens(string appRoot, Deploy deploy)
        {
            _appRoot = appRoot;
            _deploy = deploy;
        }

        public bool Execute()
        {
            var provider = _deploy.Providers?.FormsUsers;
            if (_deploy.Auth.Type != eAuthType.FormsAuthentication || provider?.ProviderImpl != "FileBasedFormsUsersProvider")
                return false;

            var usersDir = PathHelper.PlatformDependentPath(WebEditionHelpers.ReplaceAppRootConfigToken(provider.Config, _appRoot));
            var usersFile = FormsUserService.GetUsersFile(usersDir);
            if (!File.Exists(usersFile))
                return false;

            var xmlDoc = Xml.CreateSafeXmlDocument();
            xmlDoc.PreserveWhitespace = true;
            xmlDoc.Load(usersFile);

            var generator = new PasswordGenerator(Security.RandomNumberGenerator);
            var changed = false;
            foreach (var user in xmlDoc.SelectNodes("/FormsUsers/Users/User").Cast<XmlElement>())
            {
                var token = user["UserAccessToken"] ?? (XmlElement)user.AppendChild(xmlDoc.CreateElement("UserAccessToken"));
                if (!string.IsNullOrWhiteSpace(token.InnerText))
                    continue;
                token.InnerText = generator.GenerateToken();
                changed = true;
            }

            if (changed)
                xmlDoc.Save(usersFile);
            return changed;
        }
    }
}
