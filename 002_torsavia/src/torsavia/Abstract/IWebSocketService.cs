/*
 * Single operation: publish an IWSMessage carrying a command and its data.
 */
namespace torsavia.Abstract
{
    public interface IWebSocketService
    {
        void PublishMessage(IWSMessage message);
    }
}
