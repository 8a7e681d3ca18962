/*
 * Hands out HttpClient instances and takes a token string through SetToken.
 */
using System.Net.Http;

namespace torsavia.Abstract
{
	public interface INetworkService
	{
		HttpClient CreateHttpClient();
		void SetToken(string token);
	}
}
