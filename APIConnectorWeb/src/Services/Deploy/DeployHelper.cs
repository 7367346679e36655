/*
 * Loads, checks and partly rewrites the deploy config file, and derives values such as the base
 * URL and the disabled connector list from a loaded Deploy. Load deserializes the whole file with
 * XmlSerializer and then runs CheckAndDoFinalSetup, which fills computed fields and throws on
 * invalid provider token use. The save methods do not serialize the object back; they load the raw
 * XML, set individual elements located or created by GetNode, and overwrite the file, so comments
 * and other content remain. SaveForTest is the exception and writes the full serialized object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using APIConnectorEngine;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;

namespace APIConnectorWeb.Services.Deploy
{
    public static class DeployHelper
    {
        /// <summary>
        /// Combines the application root with the relative path, loads it and logs a one-line
        /// summary of the key settings.
        /// </summary>
        public static Deploy LoadConfig(Action<string> logger, string appRoot, string relativeConfigFilePath)
        {
            var fullPathName = Path.Combine(appRoot, relativeConfigFilePath);

            var r = Load(fullPathName);

            // Path.Combine returns an empty string only when both parts are empty, and then the
            // log shows DEFAULT instead of a blank path.
            string displayPath = string.IsNullOrEmpty(fullPathName) ? "DEFAULT" : fullPathName;
            logger($"config = '{displayPath}' loaded. AuthType = {r.Auth.Type}, Port = {r.Port}, SSL = {r.RequireSSL}, Hostname = {r.Hostname}, AllowRemoteAccess = {r.AllowRemoteAccess}, AllowConnectorsFileSystemAccess = {r.AllowConnectorsFileSystemAccess}");

            return r;
        }

        public static Deploy Load(string path)
        {
            if (!File.Exists(path))
                throw new QwcException($"Config file '{path}' does not exist!");

            Deploy r;

            // FileShare.ReadWrite allows the file to be opened even while another handle has it
            // open for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var serializer = new XmlSerializer(typeof(Deploy));
                r = ((Deploy) serializer.Deserialize(fs));
                r.LoadPath = path;
            }

            // Runs after LoadPath is set and the stream is closed, so a configuration that fails
            // the checks throws from Load and no Deploy object is returned.
            CheckAndDoFinalSetup(r);

            return r;
        }

        /// <summary>
        /// Derives Hostname and, without remote access, also clears DefaultAllowedIpAddresses and
        /// refuses RequireSSL. It then enforces the token rules for each provider's Config string:
        /// ConnectorSettings, UserSettings, UserLogs and UserAPICallLogs must contain {user_id} but
        /// not {connector_id}, Cache must contain both, and GlobalLogs may contain neither. Every
        /// provider checked must be present with a non-null Config.
        /// </summary>
        public static void CheckAndDoFinalSetup(Deploy deploy)
        {
            if (deploy.AllowRemoteAccess)
            {
                // With remote access the override wins when non-empty; otherwise the lower-cased
                // machine name is used, so machine "WEB01" gives hostname "web01".
                deploy.Hostname = !string.IsNullOrEmpty(deploy.HostnameOverride)
                    ? deploy.HostnameOverride
                    : Environment.MachineName.ToLower();
            }
            else
            {
                deploy.Hostname = "localhost";

                deploy.DefaultAllowedIpAddresses = string.Empty;

                if (deploy.RequireSSL)
                    throw new QwcException(
                        $"Invalid configuration - AllowRemoteAccess is false, RequireSSL is true (but should be set to false).");
            }

            var connectorSettingsConfig = deploy.Providers.ConnectorSettings.Config;
            if (!connectorSettingsConfig.Contains(DEPLOY_CONFIG_TOKENS.user_id))
                throw new QwcException(
                    $"ConnectorSettings Provider config must contain {DEPLOY_CONFIG_TOKENS.user_id}");
            if (connectorSettingsConfig.Contains(DEPLOY_CONFIG_TOKENS.connector_id))
                throw new QwcException(
                    $"ConnectorSettings Provider config should not contain {DEPLOY_CONFIG_TOKENS.connector_id}");

            var userSettingsConfig = deploy.Providers.UserSettings.Config;
            if (!userSettingsConfig.Contains(DEPLOY_CONFIG_TOKENS.user_id))
                throw new QwcException(
                    $"UserSettings Provider config must contain {DEPLOY_CONFIG_TOKENS.user_id}");
            if (userSettingsConfig.Contains(DEPLOY_CONFIG_TOKENS.connector_id))
                throw new QwcException(
                    $"UserSettings Provider config should not contain {DEPLOY_CONFIG_TOKENS.connector_id}");

            var cacheConfig = deploy.Providers.Cache.Config;
            if (!cacheConfig.Contains(DEPLOY_CONFIG_TOKENS.user_id))
                throw new QwcException(
                    $"Cache Provider config must contain {DEPLOY_CONFIG_TOKENS.user_id}");
            if (!cacheConfig.Contains(DEPLOY_CONFIG_TOKENS.connector_id))
                throw new QwcException(
                    $"Cache Provider config must contain {DEPLOY_CONFIG_TOKENS.connector_id}");

            var userLogsConfig = deploy.Providers.UserLogs.Config;
            if (userLogsConfig.Contains(DEPLOY_CONFIG_TOKENS.connector_id))
                throw new QwcException(
                    $"UserLogs Provider config should not contain {DEPLOY_CONFIG_TOKENS.connector_id}");
            if (!userLogsConfig.Contains(DEPLOY_CONFIG_TOKENS.user_id))
                throw new QwcException(
                    $"UserLogs Provider config must contain {DEPLOY_CONFIG_TOKENS.user_id}");

            var apiCalllogConfig = deploy.Providers.UserAPICallLogs.Config;
            if (apiCalllogConfig.Contains(DEPLOY_CONFIG_TOKENS.connector_id))
                throw new QwcException(
                    $"UserAPICallLogs Provider should not contain {DEPLOY_CONFIG_TOKENS.connector_id}");
            if (!apiCalllogConfig.Contains(DEPLOY_CONFIG_TOKENS.user_id))
                throw new QwcException(
                    $"UserAPICallLogs Provider config should contain {DEPLOY_CONFIG_TOKENS.user_id}");

            var globalLogConfig = deploy.Providers.GlobalLogs.Config;
            if (globalLogConfig.Contains(DEPLOY_CONFIG_TOKENS.user_id))
                throw new QwcException(
                    $"GlobalLogs Provider config should not contain {DEPLOY_CONFIG_TOKENS.user_id}");
            if (globalLogConfig.Contains(DEPLOY_CONFIG_TOKENS.connector_id))
                throw new QwcException(
                    $"GlobalLogs Provider config should not contain {DEPLOY_CONFIG_TOKENS.connector_id}");

            // The checker is built only for the exceptions its constructor may throw, and any such
            // exception is rethrown with a message naming the FileSystemAccessAllowedPaths
            // element.
            try
            {
                // ReSharper disable once ObjectCreationAsStatement
                new PathPermissionChecker(deploy.FileSystemAccessAllowedPaths);
            }
            catch (Exception e)
            {
                throw new Exception(
                    $"There was an error processing the FileSystemAccessAllowedPaths element of deploy.config ({e.Message})");
            }
        }

        /// <summary>
        /// Writes the two forms-authentication passphrases into the raw XML, creating any missing
        /// elements on the way, and keeps all other content and whitespace as loaded.
        /// </summary>
        public static void SaveFormsAuthSecrets(string encryptionPassphrase, string hmacPassphrase, string path)
        {
            if (!File.Exists(path))
                throw new QwcException($"Config file '{path}' does not exist!");

            var deploy = File.ReadAllText(path);

            var xmlDoc = Xml.CreateSafeXmlDocument();
            xmlDoc.PreserveWhitespace = true;
            xmlDoc.LoadXml(deploy);

            var encryptionPassphraseNode = GetNode(xmlDoc, "Deploy", "Authentication", "FormsAuthentication",
                "CryptographyConfiguration", "RijndaelEncryptionProvider_Passphrase");
            encryptionPassphraseNode.InnerText = encryptionPassphrase;

            var hmacPassphraseNode = GetNode(xmlDoc, "Deploy", "Authentication", "FormsAuthentication",
                "CryptographyConfiguration", "DefaultHmacProvider_Passphrase");
            hmacPassphraseNode.InnerText = hmacPassphrase;
            
            // FileMode.Create truncates the existing file, so the saved document fully replaces
            // the old content.
            using (FileStream fs = File.Open(path, FileMode.Create))
                xmlDoc.Save(fs);
        }

        /// <summary>
        /// Writes only the logging level and the proxy elements and leaves everything else in the
        /// file as it was.
        /// </summary>
        public static void SaveSystemSettings(string loggingLevel, Proxy proxy, string path)
        {
            if (!File.Exists(path))
                throw new QwcException($"Config file '{path}' does not exist!");

            var deploy = File.ReadAllText(path);
            var xmlDoc = Xml.CreateSafeXmlDocument();
            xmlDoc.PreserveWhitespace = true;
            xmlDoc.LoadXml(deploy);
            
            var loggingLevelNode = GetNode(xmlDoc, "Deploy", "LoggingLevel");
            loggingLevelNode.InnerText = loggingLevel;

            var proxyUseProxy = GetNode(xmlDoc, "Deploy", "Proxy", "UseProxy");
            // XmlConvert writes booleans as "true" or "false", the form XmlSerializer expects when
            // the file is loaded again.
            proxyUseProxy.InnerText = XmlConvert.ToString(proxy.UseProxy);
            
            var proxyProxyAddress = GetNode(xmlDoc, "Deploy", "Proxy", "ProxyAddress");
            proxyProxyAddress.InnerText = proxy.ProxyAddress;
            
            var proxyProxyDomain = GetNode(xmlDoc, "Deploy", "Proxy", "ProxyDomain");
            proxyProxyDomain.InnerText = proxy.ProxyDomain;
            
            var proxyProxyUserName = GetNode(xmlDoc, "Deploy", "Proxy", "ProxyUsername");
            proxyProxyUserName.InnerText = proxy.ProxyUsername;               
            
            var proxyProxyPassword = GetNode(xmlDoc, "Deploy", "Proxy", "ProxyPassword");
            // An empty or null password is stored as an empty string; any other value is encrypted
            // with MasterEncrypt before it is written.
            proxyProxyPassword.InnerText = string.IsNullOrEmpty(proxy.ProxyPassword.Value)
                ? ""
                : QwcHelpers.MasterEncrypt(proxy.ProxyPassword.Value);
            // The attribute is set to true in both cases, and Load only decrypts a non-empty
            // value, so an empty password marked encrypted still loads as "".
            proxyProxyPassword.SetAttribute("encrypted", XmlConvert.ToString(true));

            using (FileStream fs = File.Open(path, FileMode.Create))
                xmlDoc.Save(fs);
        }

        /// <summary>
        /// Walks the given element names from the root and returns the last element, creating each
        /// missing one under the previous element. The path starts with "//", so the first name
        /// matches at any depth: for ("Deploy", "Proxy", "UseProxy") the queries are "//Deploy",
        /// "//Deploy/Proxy" and "//Deploy/Proxy/UseProxy". When the first name is not found, the
        /// new element is appended to the document itself.
        /// </summary>
        private static XmlElement GetNode(XmlDocument doc, params string[] nodeNamesFromRoot)
        {
            var xPath = "/";
            XmlElement lastNode = null;

            foreach (var nodeName in nodeNamesFromRoot)
            {
                xPath += "/";
                xPath += nodeName;

                var node = doc.SelectSingleNode(xPath) as XmlElement;

                if (node == null)
                {
                    node = doc.CreateElement(nodeName);

                    if (lastNode == null)
                        doc.AppendChild(node);
                    else
                        lastNode.AppendChild(node);
                }

                lastNode = node;
            }

            return lastNode;
        }
        
        public static void SaveForTest(Deploy deploy, string path)
        {
            // create or truncate the file
            using (var fs = System.IO.File.OpenWrite(path))
            {
                // File.OpenWrite does not truncate, so the length is reset here; otherwise a
                // shorter document would leave old bytes behind it.
                fs.SetLength(0);
                var serializer = new XmlSerializer(typeof(Deploy));
                serializer.Serialize(fs, deploy);
            }
        }
        
        public static string GetBaseUrl(Deploy deploy, bool includeWebSubPath)
        {
            var baseUrl = (deploy.RequireSSL ? "https" : "http") + "://" + deploy.Hostname;
            
            if(!deploy.RequireSSL || deploy.Port != 443)
                if(deploy.RequireSSL || deploy.Port != 80)
                    baseUrl = baseUrl + ":" + deploy.Port;

            if (includeWebSubPath)
                baseUrl += "/web";
            
            return baseUrl;
        }

        /// <summary>
        /// Splits the comma-separated list, drops empty entries and trims each name; " a, ,b" gives
        /// ["a", "", "b"] because the blank entry is only emptied by the trim.
        /// </summary>
        public static IList<string> GetDisabledConnectors(Deploy deploy)
        {
            return ((string.IsNullOrEmpty(deploy.DisabledConnectors) ? "" : deploy.DisabledConnectors)
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(a => a.Trim()).ToList();
        }

        /// <summary>
        /// A blank or null id is never treated as disabled; otherwise each listed name is compared
        /// with EXT_AreSameLetters.
        /// </summary>
        public static bool IsConnectorDisabled(Deploy deploy, string connectorId)
        {
            if (string.IsNullOrWhiteSpace(connectorId))
                return false;

            return GetDisabledConnectors(deploy).Any(a => a.EXT_AreSameLetters(connectorId, true));
        }
    }
}
