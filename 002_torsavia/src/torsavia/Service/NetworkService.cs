/*
 * Hands out HttpClient instances named "torsavia". It also supplies the cookie container and
 * bearer token for that client name. SetToken stores the token and replaces the cookie container,
 * so cookies gathered under an earlier token are not kept. Both getters return null for any other
 * name, and also before SetToken is first called.
 */
using Calabash.Common;
using torsavia.Abstract;
using System;
using System.Net;
using System.Net.Http;

namespace torsavia.Service
{
    [Inject(LifetimeType.Singleton)]
    public class NetworkService : INetworkService, IHttpClientCookieContainerProvider, IHttpClientBearerTokenProvider
    {
        private readonly IHttpClientFactory httpClientFactory;
        private string token;
        private CookieContainer cookieContainer;

        private const string HttpClient_Name = "torsavia";

        public NetworkService(IHttpClientFactory httpClientFactory)
        {
            this.httpClientFactory = httpClientFactory;
        }

        public HttpClient CreateHttpClient()
        {
            var client = httpClientFactory.CreateClient(HttpClient_Name);
            // A ten-day timeout, so in practice requests from these clients are not cut off by
            // time.
            client.Timeout = TimeSpan.FromDays(10);
            return client;
        }

        public void SetToken(string token)
        {
            // A fresh container on each token change drops every cookie from the previous session.
            cookieContainer = new CookieContainer();
            this.token = token;
        }

        public CookieContainer GetCookieContainer(string name)
        {
            if (name == HttpClient_Name)
            {
                return cookieContainer;
            }

            return null;
        }

        public string GetToken(string name)
        {
            if (name == HttpClient_Name)
            {
                return token;
            }

            return null;
        }
    }
}
