/*
 * Checks that the portal can be reached through a given proxy, turning the failing cases into
 * exceptions that carry messages for the user. The target URL is built once, from ConfigFacade's
 * PortalUrl format with "app" as its argument. Execute blocks until the GET completes.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace skill.adept
{
    class HttpCheckConnection
    {
        private static readonly HttpCheckConnection _instance = new HttpCheckConnection();
        private string _url;
        private string _newLine;

        private HttpCheckConnection() {
            this._newLine = Environment.NewLine;
            // PortalUrl is used as a format string, so a "{0}" in it becomes "app".
            this._url = string.Format(skill.adept.bridge.ConfigFacade.GetInstance().PortalUrl, "app");
        }

        public static HttpCheckConnection GetInstance()
        {
            return _instance;
        }

        private string ConnectFailure()
        {
            string info = "Não foi possível se conectar com a internet:";
            info += this._newLine;
            info += "- Você está conectado na rede?";
            info += this._newLine;
            info += "- O proxy global está configurado corretamente?";
            return info;
        }

        private string ProxyConfigured(WebProxy proxy)
        {
            string info = "O proxy está configurado para autenticação, porém não foi possível se conectar com a internet:";
            info += this._newLine;
            // Adds the proxy address and port to the message so the user can see which proxy was
            // tried.
            info += "Serviço de proxy: " + proxy.Address.ToString() + ":" + proxy.Address.Port.ToString();
            info += this._newLine;
            info += "- Usuário ou senha informados estão corretos?";
            info += this._newLine;
            info += "- O proxy está acessível?";
            return info;
        }

        private string ProxyAuthentication(WebProxy proxy) {
            string info = "Não foi possível se conectar através do proxy, pois há autenticação configurada: ";
            info += "Serviço de proxy: " + proxy.Address.ToString() + ":" + proxy.Address.Port.ToString();
            return info;
        }

        /// <summary>
        /// A null proxy, or one whose UseDefaultCredentials is false, throws before any request is
        /// made. Otherwise any response, whatever its status code, returns true, and network
        /// failures surface from Wait as an AggregateException.
        /// </summary>
        public bool Execute(WebProxy proxy)
        {
            if (proxy == null)
                throw new Exception(this.ConnectFailure());
            else if (proxy.UseDefaultCredentials == false)
                throw new Exception(this.ProxyAuthentication(proxy));

            Task<HttpResult> downloadResult = this._url.ApiCloud(proxy).Get();
            downloadResult.Wait();

            Console.WriteLine(downloadResult.Result.StatusCode.ToString());

            return true;
        }
    }
}
