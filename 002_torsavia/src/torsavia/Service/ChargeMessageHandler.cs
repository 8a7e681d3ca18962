/*
 * Handles plugin_charge_request messages and answers completed payments. Handler requires a
 * logged-in user and a request with a plugin id, then publishes CreateChargeWindow on the message
 * bus. When an OrderPaySuccess event later arrives on the bus, OnOrderPaySuccess publishes a
 * ChargeResponseMessage wrapped in a WebSocketResponse.
 */
using Calabash.Common;
using Newtonsoft.Json;
using torsavia.Common;
using System.Threading.Tasks;

namespace torsavia.Service
{
    [Inject(LifetimeType.Singleton)]
    class ChargeMessageHandler : IWSMessageHander
    {
        private readonly ILogger logger;
        private readonly Abstract.IUserConfig userInfo;
        private readonly IMessageBus messageBus;
        public ChargeMessageHandler(ILoggerProvider loggerProvider, Abstract.IUserConfig userInfo, IMessageBus messageBus)
        {
            this.logger = loggerProvider.GetLogger("ChargeMessageHandler");
            this.userInfo = userInfo;
            this.messageBus = messageBus;
            // The subscription is made once, in the constructor of this singleton, and lasts for
            // its lifetime.
            this.messageBus.Subscre<OrderPaySuccess>(OnOrderPaySuccess, 9999);
        }

        void OnOrderPaySuccess(OrderPaySuccess orderPay)
        {
            var response = new ChargeResponseMessage(orderPay.PluginId, orderPay.FunctionId);
            // The response carries the plugin and function ids from the payment event, not from
            // the original request.
            this.messageBus.Publish<WebSocketResponse>(new WebSocketResponse(response));
        }

        public string CommandName => "plugin_charge_request";

        public void Handler(IWebSocketClient client, Abstract.IWSMessage msg)
        {
            if (!userInfo.IsLogin)
            {
                logger.Debug("user is not login!");
                return;
            }

            if (msg == null || msg.Data == null)
            {
                logger.Debug("ChargeRequestMessage or ChargeRequestData is null!");
                return;
            }
            // Data is expected to be the ChargeRequestData built by ChargeRequestMessage's setter;
            // any other type makes this cast throw.
            var data = (ChargeRequestData)msg.Data;
            var pluginId = data.PluginId;
            var functionId = data.FunctionId;
            // Only PluginId is required; FunctionId may be empty and is passed on as it is.
            if (string.IsNullOrEmpty(pluginId))
            {
                logger.Debug("ChargeRequestData.PluginId is null!");
                return;
            }

            // Publishing runs on a pool thread, so Handler returns without waiting for the bus
            // subscribers.
            Task.Run(() =>
            {
                this.messageBus.Publish<CreateChargeWindow>(new CreateChargeWindow(pluginId, functionId));
            });
        }
    }
}
