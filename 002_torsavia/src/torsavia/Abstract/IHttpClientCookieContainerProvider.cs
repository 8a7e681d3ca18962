using System.Net;

namespace torsavia.Abstract
{
    /// <summary>
    /// 提供cookie
    /// </summary>
    public interface  IHttpClientCookieContainerProvider
    {
        /// <summary>
        /// 获取网页的cookie
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        CookieContainer GetCookieContainer(string name);
    }
}
