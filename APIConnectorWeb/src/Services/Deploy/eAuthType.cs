using APIConnectorWeb.ApiTypes.InputParameters;

namespace APIConnectorWeb.Services.Deploy
{
    /// <summary>
    /// Sign-in modes for the web front end: none, forms-based users, or Windows accounts.
    /// </summary>
    public enum eAuthType
    {
        None,
        FormsAuthentication,
        WindowsAuthentication,
        /// <summary>
        /// Another name for WindowsAuthentication; deploy.config does not accept it.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore] WINDOWS = WindowsAuthentication
    }
}
