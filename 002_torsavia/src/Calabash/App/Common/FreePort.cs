using System.Net;
using System.Net.Sockets;

namespace Calabash.App.Common
{
    /// <summary>
    /// Finds a loopback TCP port that is free now, by letting the system pick one for a listener
    /// that is closed again at once.
    /// </summary>
    public static class FreePort
    {
        public static int GetAvailablePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                return ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
