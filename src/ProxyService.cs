/*
 * Turns stored proxy settings into a WebProxy for outgoing requests. The single instance reads the
 * proxy row from SQLite on first use; Get decodes optional credentials and picks a manual,
 * automatic or default proxy, and Save writes new settings through DaoSQLite.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Parameters;
using skill.adept.bridge;
namespace skill.adept
{
	internal class ProxyService
	{
		private static readonly ProxyService _instance;

		private AdpProxy _dbProxy;

		public AdpProxy DbProxy
		{
			get
			{
				if (_dbProxy == null)
				{
					Load();
				}
				return _dbProxy;
			}
		}

		static ProxyService()
		{
			_instance = new ProxyService();
		}

		private ProxyService()
		{
			Load();
		}

		public static ProxyService GetInstance()
		{
			return _instance;
		}

		private void Load()
		{
			_dbProxy = DaoSQLite.GetInstance().GetProxy();
		}

		public WebProxy Get()
		{
			if (_dbProxy == null)
			{
				return null;
			}
			NlogFacade.GetInstance().Logger(LogLevel.Debug, "ProxyService: Loading local proxy", TraceEventType.Information);
			string password = string.Empty;
			AdpProxyFto fto = default(AdpProxyFto);
			bool hasCredentials = false;
			// The stored credentials are Base64 text holding JSON; any decoding or parsing failure
			// just means no credentials.
			if (ProxyService.GetInstance().DbProxy.CredentialsEnable == 1 && ProxyService.GetInstance().DbProxy.CredentialsEncodeFto != null)
			{
				try
				{
					fto = JsonConvert.DeserializeObject<AdpProxyFto>(Encoding.UTF8.GetString(Convert.FromBase64String(ProxyService.GetInstance().DbProxy.CredentialsEncodeFto)));
					if (fto.Credentials != null)
					{
						hasCredentials = true;
					}
					if (fto.Login != null)
					{
						hasCredentials = true;
					}
				}
				catch (Exception)
				{
					hasCredentials = false;
				}
			}
			if (hasCredentials)
			{
				// A Credentials string of exactly 64 characters is used as the password as it
				// stands. Otherwise Password goes through GostDigest's HMAC keyed with GostKeyHmac
				// and is written as lowercase hex, so bytes AB 01 give ab01.
				if (fto.Credentials != null && fto.Credentials.Length == 64)
				{
					password = fto.Credentials;
				}
				else
				{
					NlogFacade.GetInstance().Logger(LogLevel.Debug, "ProxyService: Encrypting password", TraceEventType.Information);
					password = BitConverter.ToString(new GostDigest(new KeyParameter(Encoding.UTF8.GetBytes(ConfigFacade.GetInstance().GostKeyHmac))).ComputeHmac(Encoding.UTF8.GetBytes(fto.Password))).Replace("-", "").ToLower();
				}
			}
			NetworkCredential credentials = (password != string.Empty) ? new NetworkCredential(fto.Login, password) : null;
			// Manual settings win over automatic ones: Server with Port parsed as an integer, else
			// AutomaticProxyAddress. With neither set, the result is a WebProxy carrying only
			// credentials, or an empty one.
			if (ProxyService.GetInstance().DbProxy.ManualProxy == 1 || ProxyService.GetInstance().DbProxy.AutomaticProxy == 1)
			{
				if (ProxyService.GetInstance().DbProxy.ManualProxy == 1)
				{
					return new WebProxy(ProxyService.GetInstance().DbProxy.Server, int.Parse(ProxyService.GetInstance().DbProxy.Port))
					{
						Credentials = credentials
					};
				}
				return new WebProxy(ProxyService.GetInstance().DbProxy.AutomaticProxyAddress)
				{
					Credentials = credentials
				};
			}
			if (password != string.Empty)
			{
				return new WebProxy
				{
					Credentials = credentials
				};
			}
			return new WebProxy();
		}

		public void Save(AdpProxy data)
		{
			DaoSQLite.GetInstance().SaveProxy(data);
		}
	}
}
