namespace torsavia.Abstract
{
    /// <summary>
    /// The name parameter is a URL, so tokens can vary per endpoint.
    /// </summary>
    public interface IHttpClientBearerTokenProvider
    {

        /// <summary>
        /// 获取bearer token
        /// </summary>
        /// <returns></returns>
        /// <param name="name">URL</param>
        string GetToken(string name);
    }

}
