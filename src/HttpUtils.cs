/*
 * Sends one HTTP request per call to a fixed URL, optionally through a proxy and with extra
 * headers, and returns status and body as an HttpResult. Get, Post, Put and Delete all go through
 * SendAsync, which builds a fresh handler and client each time and disposes them afterwards.
 * GetData and GetDataWithBearer are GET shortcuts, and GetData blocks on the task.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System;

namespace skill.adept
{
    class HttpUtils
    {
        private string _host;
        private string _url;
        private Dictionary<string, string> _headers;
        private WebProxy _proxy;

        public HttpUtils(string url)
        {
            this._url = url;
        }

        public HttpUtils(string url, WebProxy proxy)
        {
            this._url = url;
            this._proxy = proxy;
        }

        public HttpUtils(string host, string url)
        {
            this._host = host;
            this._url = url;
        }

        public HttpUtils(string host, string url, Dictionary<string, string> headers)
        {
            this._host = host;
            this._url = url;
            this._headers = headers;
        }

        /// <summary>
        /// Builds a new handler for every request, with gzip decompression and the proxy turned on:
        /// the given one, else the system proxy.
        /// </summary>
        private HttpClientHandler GetHandler()
        {
            var clientHandler = new HttpClientHandler();

            clientHandler.AutomaticDecompression = DecompressionMethods.GZip;

            clientHandler.UseProxy = true;
            clientHandler.Proxy = this._proxy;

            return clientHandler;
        }

        private async Task<HttpResult> SendAsync(EHttpMethod method, string content)
        {
            HttpResult result = new HttpResult();

            // Preset values that are overwritten by the real status and body once a response has
            // been read.
            result.StatusCode = 0;
            result.Content = "{\"success\": 0, \"message\": \"ProtocolError\" }";

            var httpClientHandler = this.GetHandler();

            // Disposing the client also disposes the handler passed to it, which is why GetHandler
            // must return a new one on every call.
            using ( HttpClient client = new HttpClient( httpClientHandler )) {
                var request = new HttpRequestMessage(method.ToHttpMethod(), this._url);

                // Only Post and Put pass a body, sent as UTF-8 JSON; Get and Delete pass null.
                if(content != null)
                    request.Content = new StringContent(content, Encoding.UTF8, "application/json");

                if(this._headers != null)
                    foreach (KeyValuePair<string, string> header in this._headers)
                        client.DefaultRequestHeaders.Add(header.Key, header.Value);

                // A non-success status doesn't throw and is returned in StatusCode, while network
                // errors propagate from the await.
                HttpResponseMessage response = await client.SendAsync(request);
                result.StatusCode = response.StatusCode;
                result.Content = await response.Content.ReadAsStringAsync();
            }

            return result;
        }

        public string GetData()
        {
            // .Result blocks the caller and wraps any failure in an AggregateException.
            return this.Get().Result.Content;
        }

        public Task<HttpResult> GetDataWithBearer()
        {
            // Replaces any headers given to the constructor with just the bearer token, read from
            // ConfigFacade at call time.
            this._headers = new Dictionary<string, string> { { "Authorization", "Bearer " + skill.adept.bridge.ConfigFacade.GetInstance().Token } };
            return this.Get();
        }

        public async Task<HttpResult> Get()
        {
            HttpResult result = await this.SendAsync(EHttpMethod.GET, null);
            return result;
        }

        public async Task<HttpResult> Post(string content)
        {
            HttpResult result = await this.SendAsync(EHttpMethod.POST, content);
            return result;
        }

        public async Task<HttpResult> Put(string content)
        {
            HttpResult result = await this.SendAsync(EHttpMethod.PUT, content);
            return result;
        }

        public async Task<HttpResult> Delete()
        {
            HttpResult result = await this.SendAsync(EHttpMethod.DELETE, null);
            return result;
        }
    }
}
