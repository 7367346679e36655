/*
 * Current user's name, admin flag and which settings, user management and licence tabs to show.
 */
namespace APIConnectorWeb.ApiTypes
{
    public class API_User
    {
        public string UserName { get; set; }

        public bool IsAdmin { get; set; }

        public bool EnableSystemSettingsTab { get; set; }

        public bool EnableUserManagementTab { get; set; }

        public bool EnableUserManagementTabContent { get; set; }

        public bool ShowLicenceTab { get; set; }
    }
}
