/*
 * Names one command and handles an IWSMessage from an IWebSocketClient.
 */
using Calabash.Common;
using torsavia.Abstract;

namespace torsavia.Service
{
    interface IWSMessageHander
    {
        string CommandName { get; }
        void Handler(IWebSocketClient client, IWSMessage msg);
    }
}
