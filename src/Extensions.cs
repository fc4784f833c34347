/*
 * Small conversions that turn an EHttpMethod into an HttpMethod and a URL with a proxy into an
 * HttpUtils.
 */
using System;
using System.Net;
using System.Net.Http;

namespace skill.adept
{
    static class Extensions
    {
        public static HttpMethod ToHttpMethod(this EHttpMethod method)
        {
            // The enum member's name is used as the verb text, so it must be spelled as the verb,
            // for example GET.
            return new HttpMethod(method.ToString());
        }

        public static HttpUtils ApiCloud(this string url, WebProxy proxy)
        {
            return new HttpUtils(url, proxy);
        }
    }
}
