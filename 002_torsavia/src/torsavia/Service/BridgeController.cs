/*
 * Serves an HTTP GET endpoint under api/Bridge that reports which clients are registered on a
 * WebSocket bridge. The constructor takes the bridge provider from the service container.
 * GetRegister answers an empty id with an empty JSON array; otherwise GetGetRegister looks up the
 * bridge by id, filters its registrations by role and groups them by role name.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.DependencyInjection;
using torsavia.Common;
using torsavia.Service.Implement.WebSocket.Bridge;
using torsavia.Service.Implement.WebSocket.PluginBridge;
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;

namespace torsavia.Service
{
    [ApiController]
    [Route("api/[controller]")]
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class BridgeController : ControllerBase
    {
        private IBridgeProvider bridge_provider;
        public BridgeController(IServiceProvider serviceProvider)
        {
#pragma warning disable CS8601 // Possible null reference assignment.
            this.bridge_provider = serviceProvider.GetService<IBridgeProvider>();
#pragma warning restore CS8601 // Possible null reference assignment.
        }

        [Obfuscation(Exclude = true, ApplyToMembers = false)]
        [HttpGet]
        public JsonResult GetRegister(string id, string role)
        {
            // The empty array is the default answer, so a missing id still gets a JSON body rather
            // than an error status.
            JsonResult json = new JsonResult(Array.Empty<object>());
            if (!string.IsNullOrEmpty(id))
            {
                json = new JsonResult(GetGetRegister(id, role));
            }
            return json;
        }

        private object GetGetRegister(string? id, string? role)
        {
            if (!string.IsNullOrEmpty(id))
            {
                WebSocketBridge? bridge = bridge_provider.GetWebSocketBridge(id);
                if (bridge != null)
                {
                    // Example: registrations with role names A, A and B become {A: [two entries],
                    // B: [one entry]}, where each entry is the registration's own ToDictionary
                    // output.
                    return bridge.GetRegister(role).GroupBy(p => p.RoleName).ToDictionary(p => p.Key, p => p.Select(t => t.ToDictionary()));
                }
            }
            // An unknown bridge id ends here too and also gets an empty array.
            return Array.Empty<object>();
        }
    }
}
