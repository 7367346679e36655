/*
 * Defines the object model that XmlSerializer reads from and writes to the deploy config file.
 * Deploy is the root element, with nested types for proxy, authentication, users, providers and
 * cryptography settings. Some members are computed from serialized ones or are XmlIgnore'd and
 * filled in after loading by DeployHelper. DEPLOY_CONFIG_TOKENS holds the placeholders that
 * provider config strings must or must not contain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using APIConnectorEngine;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.Nancy.Users;

namespace APIConnectorWeb.Services.Deploy
{
    #region Deploy class

    public class Deploy
    {
        public int Port { get; set; }

        [XmlElement("Authentication")]
        public Authentication Auth { get; set; }

        public Proxy Proxy { get; set; }

        public bool AllowRemoteAccess { get; set; }

        /// <summary>
        /// True when at least one non-empty path survives the parsing in
        /// FileSystemAccessAllowedPaths.
        /// </summary>
        public bool AllowConnectorsFileSystemAccess => FileSystemAccessAllowedPaths.Any();

        [XmlElement("FileSystemAccessAllowedPaths")]
        public string FileSystemAccessAllowedPathsAsString { get; set; }

        /// <summary>
        /// Splits the semicolon-separated element text, drops empty entries and trims the rest; for
        /// example "C:\a;;D:\b " gives ["C:\a", "D:\b"], and a null or empty value gives an empty
        /// array.
        /// </summary>
        public string[] FileSystemAccessAllowedPaths
        {
            get
            {
                if (string.IsNullOrEmpty(FileSystemAccessAllowedPathsAsString))
                    return new string[] {};

                return FileSystemAccessAllowedPathsAsString.Split(';')
                    .Where(f => !string.IsNullOrEmpty(f)).Select(f => f.Trim()).ToArray();
            }
        }

        public string LoggingLevel { get; set; }

        public bool EnableUserManagement { get; set; }

        /// <summary>
        /// Requires both an authentication type other than None and the user management switch;
        /// this reads Auth directly, so Auth must have been deserialized.
        /// </summary>
        [XmlIgnore] public bool AuthAndUserManagementEnabled => Auth.Type != eAuthType.None && EnableUserManagement;

        /// <summary>
        /// Not read from the file; DeployHelper.CheckAndDoFinalSetup sets it from HostnameOverride,
        /// the machine name or "localhost".
        /// </summary>
        [XmlIgnore] public string Hostname { get; set; }

        public string HostnameOverride { get; set; }

        public string DefaultAllowedIpAddresses { get; set; }

        public string Theme { get; set; }

        public bool CompressHTTP { get; set; }

        public bool RequireSSL { get; set; }

        public bool RequireHSTS { get; set; }

        /// <summary>
        /// Keeps the whole ConnectorConfig element as raw XML so each connector can hold its own
        /// free-form settings.
        /// </summary>
        [XmlAnyElement("ConnectorConfig")] 
        public System.Xml.XmlElement ConnectorConfig { get; set; }

        /// <summary>
        /// Looks for a child element of ConnectorConfig named exactly as connectorId, then for its
        /// AllowLocalHostAccess child; only when that text matches "true" through
        /// EXT_AreSameLetters is the result true, and a missing section, connector or element gives
        /// false.
        /// </summary>
        public bool AllowLocalHostAccess(string connectorId)
        {
            var result = false;

            // <ConnectorConfig>
            //     <APIConnectorExchange>
            //       <AllowLocalHostAccess>true</AllowLocalHostAccess>
            //     </APIConnectorExchange>
            // </ConnectorConfig>

            if (ConnectorConfig != null)
            {
                var connectorConfig = ConnectorConfig.ChildNodes.Cast<System.Xml.XmlNode>()
                    .Where(n => n.NodeType == System.Xml.XmlNodeType.Element)
                    .FirstOrDefault(n => n.Name == connectorId) as System.Xml.XmlElement;
                if (connectorConfig != null && connectorConfig["AllowLocalHostAccess"] != null)
                {
                    if (connectorConfig["AllowLocalHostAccess"].InnerText.EXT_AreSameLetters("true", true))
                        result = true;
                }
            }

            return result;
        }
        
        public string DisabledConnectors { get; set; }
        
        public int MaxRowsInUI { get; set; }

        [XmlElement("Providers")] public Providers Providers { get; set; }

        /// <summary>
        /// Set by DeployHelper.Load to the path the file was read from; not written back to XML.
        /// </summary>
        [XmlIgnore] public string LoadPath { get; set; }
    }

    #endregion

    #region Deploy Providers class

    // Tokens will be replaced at run-time with actual values!
    public static class DEPLOY_CONFIG_TOKENS
    {
        /// <summary>
        /// These placeholders appear in provider Config strings, and CheckAndDoFinalSetup rejects a
        /// config where a required one is absent or a forbidden one is present.
        /// </summary>
        public static readonly string app_root = "{app_root}";
        public static readonly string connector_id = "{connector_id}";
        public static readonly string user_id = "{user_id}";
    }

    #endregion

    #region Proxy class

    public class Proxy
    {
        public bool UseProxy;
        public string ProxyAddress;
        public string ProxyUsername;
        public string ProxyDomain;

        /// <summary>
        /// Initialised here so that code reading ProxyPassword.Value, such as the object
        /// initializer in SystemSettingsManager.Save, never meets a null holder.
        /// </summary>
        public ProxyPasswordClass ProxyPassword = new ProxyPasswordClass();

        public class ProxyPasswordClass
        {
            /// <summary>
            /// Serialized as the element's text, with IsEncrypted as its "encrypted" attribute,
            /// giving the form &lt;ProxyPassword encrypted="true"&gt;...&lt;/ProxyPassword&gt;.
            /// </summary>
            [XmlText] public string Value;
            [XmlAttribute("encrypted")] public bool IsEncrypted;
        }
    }

    #endregion

    #region Users 'n' Admin users

    public class WindowsAuthentication
    {
        public List<WindowsUser> Users { get; set; }
        public List<WindowsUser> AdminUsers { get; set; }
    }

    public class WindowsUser : IUser
    {
        public string WindowsUserName { get; set; }

        public string Guid { get; set; }

        public string Name => WindowsUserName;

        public string AccessToken { get; set; }

        /// <summary>
        /// A user is an admin when Claims.ADMIN_CLAIM appears exactly among the trimmed,
        /// comma-separated roles.
        /// </summary>
        public bool IsAdmin => RolesAsArray().Contains(Claims.ADMIN_CLAIM);

        public string RolesAsString { get; set; }

        /// <summary>
        /// "Admin, Reader" yields ["Admin", "Reader"]; a null string yields no roles.
        /// </summary>
        public IEnumerable<string> RolesAsArray() => RolesAsString == null
            ? new string[] {}
            : RolesAsString.Split(',').Select(a => a.Trim());

        /// <summary>
        /// Windows users carry no expiry.
        /// </summary>
        public DateTime Expires => DateTime.MaxValue;
    }

    public class FormsAuthentication
    {
        public CryptographyConfiguration CryptographyConfiguration { get; set; }
        public string PasswordChecker { get; set; }
    }
    #endregion

    #region Providers

    public class Providers
    {
        public Provider FormsUsers { get; set; }
        public Provider UserSettings { get; set; }
        public Provider ConnectorSettings { get; set; }
        public Provider Cache { get; set; }
        public Provider UserLogs { get; set; }
        public Provider GlobalLogs { get; set; }
        public Provider UserAPICallLogs { get; set; }
    }

    public class Provider
    {
        [XmlAttribute("provider")] public string ProviderImpl { get; set; }

        [XmlAttribute("enabled")] public bool Enabled { get; set; }

        [XmlAttribute("config")] public string Config { get; set; }

        [XmlAttribute("connectionstring")] public string ConnectionString { get; set; }
    }
    #endregion
    
    #region Authentication
    public class Authentication
    {
        public eAuthType Type { get; set; }
        public WindowsAuthentication WindowsAuthentication { get; set; }
        public FormsAuthentication FormsAuthentication { get; set; }
    }
    #endregion
    
    public class CryptographyConfiguration
    {
        public string RijndaelEncryptionProvider_Passphrase { get; set; }
        public string DefaultHmacProvider_Passphrase { get; set; }
    }
}
