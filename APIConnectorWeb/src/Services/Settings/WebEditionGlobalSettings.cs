/*
 * Exposes settings from a Deploy object as IGlobalSettingsMgr and IProxyConfig, reading the deploy
 * data on every get so later changes to it show through. Proxy values come from its Proxy section.
 * The password is decrypted only when it is marked encrypted. Setters throw, so these settings are
 * read-only through this class.
 */
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces.Interfaces;
using APIConnectorWeb.Services.Deploy;

namespace APIConnectorWeb.Services.Settings
{
	/// <summary>
	/// Exposes the system settings held in the deploy file.
	/// </summary>
	internal class WebEditionGlobalSettings : IGlobalSettingsMgr, IProxyConfig
	{
		private readonly Deploy.Deploy _deploy;


		internal WebEditionGlobalSettings(Deploy.Deploy deploy)
		{
			_deploy = deploy;
		}


		public string proxyAddress
		{
			get { return _deploy.Proxy.ProxyAddress; }
		}


		public string proxyUsername
		{
			get { return _deploy.Proxy.ProxyUsername; }
		}


		public string proxyDomain
		{
			get { return _deploy.Proxy.ProxyDomain; }
		}


		public string proxyPassword
		{
			get
			{
				// When IsEncrypted is set, the stored value goes through QwcHelpers.MasterDecrypt;
				// otherwise it is returned as stored.
				return (_deploy.Proxy.ProxyPassword.IsEncrypted)
					? QwcHelpers.MasterDecrypt(_deploy.Proxy.ProxyPassword.Value)
					: _deploy.Proxy.ProxyPassword.Value;
			}
		}


		public string LoggingLevel
		{
			get { return _deploy.LoggingLevel; }
		}


		public bool LogAPICalls
		{
			get { return _deploy.Providers.UserAPICallLogs.Enabled; }
			// Writing any setting through this class throws NotSupportedException.
			set { throw new System.NotSupportedException(); }
		}


		public int Port
		{
			get { return _deploy.Port; }
			set { throw new System.NotSupportedException(); }
		}


		public bool UseProxy
		{
			get { return _deploy.Proxy.UseProxy; }
			set { throw new System.NotSupportedException(); }
		}
	}
}
