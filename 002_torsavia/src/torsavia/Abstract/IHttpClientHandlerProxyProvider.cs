/*
 * Source of an IWebProxy for HTTP client handlers.
 */
using System.Net;

namespace torsavia.Abstract
{
    public interface IHttpClientHandlerProxyProvider
    {
        /// <summary>
        /// 返回全局代理
        /// </summary>
        /// <returns></returns>
        IWebProxy GetProxy();
    }
}
