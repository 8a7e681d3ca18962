using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Calabash.Common
{
    /// <summary>
    /// Routes WebSocket requests by path: the business_key a handler registers with is the request
    /// path it serves (e.g. "/shop"), compared without regard to case. The first handler registered
    /// for a path keeps it.
    /// </summary>
    internal class WebSocketMessageHandlerRegister : IWebSocketMessageHandlerRegister
    {
        private readonly ConcurrentDictionary<string, IWebSocketMessageHandler> handlers = new ConcurrentDictionary<string, IWebSocketMessageHandler>(StringComparer.OrdinalIgnoreCase);
        private readonly ILogger logger;

        public WebSocketMessageHandlerRegister(ILoggerProvider loggerProvider)
        {
            this.logger = loggerProvider.GetLogger("WebSocket");
        }

        public bool Register(string business_key, IWebSocketMessageHandler handler)
        {
            var registered = this.handlers.TryAdd(business_key, handler);
            this.logger.Debug($"websocket handler for {business_key} registered:{registered}");
            return registered;
        }

        /// <summary>
        /// Middleware: serves a WebSocket request whose path has a handler, and passes every other
        /// request on.
        /// </summary>
        internal async Task Handle(HttpContext context, RequestDelegate next)
        {
            if (context.WebSockets.IsWebSocketRequest
                && this.handlers.TryGetValue(context.Request.Path.Value ?? string.Empty, out var handler))
            {
                using (var socket = await context.WebSockets.AcceptWebSocketAsync())
                {
                    var client = new WebSocketClient(socket);
                    this.logger.Debug($"websocket client:{client.Id} connected to {context.Request.Path}");
                    await client.Receive(handler, this.logger, context.RequestAborted);
                }
                return;
            }
            await next(context);
        }
    }
}
