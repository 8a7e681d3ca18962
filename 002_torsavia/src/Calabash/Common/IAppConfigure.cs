namespace Calabash.Common
{
    /// <summary>
    /// Settings the host chose at start.
    /// </summary>
    public interface IAppConfigure
    {
        /// <summary>
        /// The loopback port the host's HTTP and WebSocket listener is bound to.
        /// </summary>
        int HttpPort { get; }
    }
}
