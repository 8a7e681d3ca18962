namespace Calabash.Common
{
    /// <summary>
    /// The host's settings, fixed when the host is created.
    /// </summary>
    internal class AppConfigure : IAppConfigure
    {
        public AppConfigure(int httpPort)
        {
            this.HttpPort = httpPort;
        }

        public int HttpPort { get; }
    }
}
