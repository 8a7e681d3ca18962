/*
 * Registers one named HttpClient whose primary handler decompresses responses, checks server
 * certificates, and takes an optional cookie container and proxy from the service container, while
 * each created client may get a bearer token. Every provider is looked up with GetService, so a
 * missing registration just skips that feature.
 */
using Calabash.App.Common;
using Calabash.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net;
using System.Net.Http;
using IdentityModel.Client;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Microsoft.AspNetCore.Http;
using torsavia.Abstract;
using Microsoft.AspNetCore.Mvc;

namespace torsavia.App
{
	public class TorsaViaStartup : Startup
	{
		public TorsaViaStartup(IConfiguration configuration) : base(configuration)
		{
		}

		/// <summary>
		/// Passes a certificate only when there are no SSL policy errors.
		/// </summary>
		bool OnClientServerCertificateCustomValidationCallback(HttpRequestMessage arg1, X509Certificate2 arg2, X509Chain arg3, SslPolicyErrors arg4)
		{
			return arg4 == SslPolicyErrors.None;
		}

		public override void ConfigureServices(IServiceCollection services)
		{
			var http_name = "torsavia";

			// Named client "torsavia". The same name keys the cookie container and the token
			// lookup.
			services.AddHttpClient(http_name).ConfigurePrimaryHttpMessageHandler((IServiceProvider server_provider) => {
				var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All };

				handler.ServerCertificateCustomValidationCallback += OnClientServerCertificateCustomValidationCallback;

				var cookie_provider = server_provider.GetService<IHttpClientCookieContainerProvider>();
				if (cookie_provider != null)
				{
					var cookie_container = cookie_provider.GetCookieContainer(http_name);

					if (cookie_container != null)
					{
						handler.CookieContainer = cookie_container;
					}
				}

				var proxy_provider = server_provider.GetService<IHttpClientHandlerProxyProvider>();
				if (proxy_provider != null)
				{
					var proxy = proxy_provider.GetProxy();

					if (proxy != null)
					{
						handler.Proxy = proxy;
						handler.UseProxy = true;
					}
				}

				return handler;

			}).ConfigureHttpClient((IServiceProvider server_provider, HttpClient client) => {
				var token_provider = server_provider.GetService<IHttpClientBearerTokenProvider>();

				if (token_provider != null)
				{
					var token = token_provider.GetToken(http_name);

					if (!string.IsNullOrEmpty(token))
					{
						client.SetBearerToken(token);
					}
				}
			});
		}
	}
}
