/*
 * Answers plugin_login_request messages and pushes login and logout results to all plugins.
 * Handler ignores requests until the login service is ready. If a user is already logged in, it
 * sends the login response at once; otherwise it asks the bus to open a login window. When login
 * or logout events later arrive from the bus, the matching broadcast goes out after a one-second
 * delay, so a login completed through that window also reaches the plugins.
 */
using Calabash.Common;
using torsavia.Common;
using System.Threading.Tasks;

namespace torsavia.Service
{
    [Inject(LifetimeType.Singleton)]
    class LoginMessageHandler : IWSMessageHander
    {
        private readonly ILogger logger;
        private readonly Abstract.IUserConfig userInfo;
        private readonly IMessageBus messageBus;
        private readonly Abstract.ILoginService loginService;
        public LoginMessageHandler(ILoggerProvider loggerProvider, Abstract.IUserConfig userInfo, IMessageBus messageBus, Abstract.ILoginService loginService)
        {
            this.logger = loggerProvider.GetLogger("LoginMessageHandler");
            this.userInfo = userInfo;
            this.messageBus = messageBus;
            this.loginService = loginService;
            // Both subscriptions are made once, in the constructor of this singleton, and stay for
            // its lifetime.
            this.messageBus.Subscre<UserLoginSuccess>(OnUserLoginSuccess, 9999);
            this.messageBus.Subscre<UserLogoutSuccess>(OnUserLogoutSuccess, 9999);
        }

        void OnUserLoginSuccess(UserLoginSuccess loginSuccess)
        {
            // 登录成功后，延迟一秒推送32，直接推送，32插件可能监听不到
            Task.Delay(1000).ContinueWith(t =>
            {
                this.SendResponse();
            });
        }

        void OnUserLogoutSuccess(UserLogoutSuccess logoutSuccess)
        {
            // 注销成功后，延迟一秒推送注销成功的结果，直接推送，32插件可能监听不到
            Task.Delay(1000).ContinueWith(t =>
            {
                // "all" addresses the logout result to every plugin, as SendResponse does for
                // login.
                var response = new LogoutResponseMessage("all");
                this.messageBus.Publish<WebSocketResponse>(new WebSocketResponse(response));
                this.logger.Debug("publish logout message to all plugins");
            });
        }

        public string CommandName => "plugin_login_request";

        public void Handler(IWebSocketClient client, Abstract.IWSMessage msg)
        {
            if (!loginService.IsReady)
            {
                logger.Debug("LoginService is not ready!");
                return;
            }

            if (msg == null || msg.Data==null)
            {
                logger.Debug("LoginRequestMessage or LoginRequestData is null!");
                return;
            }
            // The request's data content is never read; a non-null Data is the only requirement.
            if (userInfo.IsLogin)
            {
                Task.Run(() =>
                {
                    this.SendResponse();
                }) ;
            }
            else
            {
                Task.Run(() =>
                {
                    this.messageBus.Publish<CreateLoginWindow>(new CreateLoginWindow());
                });
            }
        }


        void SendResponse()
        {
            // User fields and the token are read at send time, so a delayed send reflects the
            // state after login. "all" targets every plugin, not only the one that asked.
            var response = new LoginResponseMessage("all", loginService.AccessToken, userInfo.Id, userInfo.NickName, userInfo.FaceUrl, userInfo.Phone);
            this.messageBus.Publish<WebSocketResponse>(new WebSocketResponse(response));
            this.logger.Debug("publish login message to all plugins");
        }
    }
}
