using System;
using Calabash.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Calabash.App.Common
{
    /// <summary>
    /// ASP.NET Core start-up class of the host. The host registers its own and the [Inject]
    /// services and the controllers itself; ConfigureServices is for the application's additions.
    /// Configure serves the registered WebSocket routes when "__ENABLED_WEBSOCKET__" is "TRUE",
    /// then the controllers.
    /// </summary>
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            this.Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public virtual void ConfigureServices(IServiceCollection services)
        {
        }

        public virtual void Configure(IApplicationBuilder app)
        {
            // Read here, not earlier: the application host may set it after the base host is made.
            if (Environment.GetEnvironmentVariable("__ENABLED_WEBSOCKET__") == "TRUE")
            {
                var register = app.ApplicationServices.GetRequiredService<WebSocketMessageHandlerRegister>();
                app.UseWebSockets();
                app.Use((HttpContext context, RequestDelegate next) => register.Handle(context, next));
            }
            app.UseRouting();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
