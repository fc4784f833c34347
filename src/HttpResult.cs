/*
 * Carries the status code and body text of one HTTP response.
 */
using Newtonsoft.Json;
using System.Net;

namespace skill.adept
{
    class HttpResult
    {
        public HttpStatusCode StatusCode { get; set; }
        public string Content { get; set; }
    }
}
