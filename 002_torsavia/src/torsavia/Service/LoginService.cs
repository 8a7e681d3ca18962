/*
 * Signs a user in by phone and restores the last login when the app starts. The constructor starts
 * two background tasks: one fetches the country codes and the other trades the saved refresh token
 * for a new access token, then sets IsReady and raises Ready. Interactive sign-in is a sequence.
 * RequestSession returns a session, RequestImageCode fetches the picture for that session, and
 * RequestMessageCode sends the session, phone and image code. RequestToken then exchanges the SMS
 * code for an access token and keeps the refresh token. UserLogin completes the login: it gives
 * the token to the network service, saves the encrypted refresh token, publishes UserLoginSuccess
 * and refreshes the plugin list. The host for every request is chosen from the current CDN line at
 * the moment of the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Calabash.Common;
using IdentityModel.Client;
using Newtonsoft.Json;
using torsavia.Abstract;
using torsavia.Common;

namespace torsavia.Service
{
    /// <summary>
    /// Phone sign-in (session, image code, SMS code, token) and the saved login restored at start.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    public class LoginService : ILoginService
    {
        #region 变量

        private readonly ILogger logger;
        private readonly IAppHelper appHelper;
        private readonly INetworkConfiguration networkConfig;
        private readonly INetworkService networkService;
        private readonly ICDNService cdnService;
        private readonly IUserConfig userConfig;
        private readonly IMessageBus messageBus;
        private readonly IShopService shopService;

        /// <summary>
        /// Sent as the grant type to the token endpoint, together with the phone and code
        /// parameters.
        /// </summary>
        private const string GrantType_SMS = "sms";                         // 短信验证码授权类型

        /// <summary>
        /// Written by RequestToken and RefreshToken, saved to LoginPath by UserLogin, and cleared
        /// by UserLogout.
        /// </summary>
        private string refreshToken;                                        // 当前登录的refreshToken
        /// <summary>
        /// Filled only by a successful RequestCountries call; it stays null after a failure, so the
        /// Countries getter asks again.
        /// </summary>
        private IEnumerable<Country> countries;                             // 国家区号
        /// <summary>
        /// Holds the refresh token encrypted by appHelper; it is emptied on logout rather than
        /// deleted.
        /// </summary>
        private string LoginPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "torsavia", "login", "token.dat");

        #endregion

        #region 构造函数

        /// <summary> 构造函数 </summary>
        public LoginService(ILoggerProvider loggerProvider, IAppHelper appHelper,
            INetworkConfiguration networkConfig, INetworkService networkService,
            ICDNService cdnService, IUserConfig userConfig, IMessageBus messageBus, IShopService shopService)
        {
            logger = loggerProvider.GetLogger(this.GetType().Name);
            this.appHelper = appHelper;
            this.networkConfig = networkConfig;
            this.networkService = networkService;
            this.cdnService = cdnService;
            this.userConfig = userConfig;
            this.messageBus = messageBus;
            this.shopService = shopService;

            // 获取国家区号和恢复上次登录
            GetCountries();
            // Both tasks run on workers, so the constructor returns before either finishes;
            // callers check IsReady or wait for Ready.
            InitLogin();
        }

        /// <summary> 获取国家区号 </summary>
        private void GetCountries()
        {
            // Fire and forget: the result reaches the countries field inside RequestCountries,
            // which catches its own exceptions.
            Task.Run(() =>
            {
                RequestCountries();
            });
        }

        /// <summary> 用保存的refreshToken恢复登录，结束后无论成功与否都通知Ready </summary>
        private void InitLogin()
        {
            Task.Run(() =>
            {
                try
                {
                    string saved = appHelper.LoadFile(LoginPath);
                    // An empty value means nobody was logged in; the task then goes straight to
                    // raising Ready.
                    if (!string.IsNullOrEmpty(saved))
                    {
                        string savedToken = appHelper.DecryptBase64(saved);
                        // A successful refresh also replaces the refreshToken field, so UserLogin
                        // below saves the newest refresh token.
                        if (RefreshToken(savedToken, out string token))
                        {
                            UserResult user = RequestUser(token);
                            // RequestUser returns null on any failure, and the restore completes
                            // only when the user config accepts the fetched user.
                            if (userConfig.UpdateUser(user))
                            {
                                UserLogin(token);
                                logger.Debug("Restore login success");
                            }
                            else
                            {
                                logger.Debug("Restore login fail: update user info fail");
                            }
                        }
                        else
                        {
                            logger.Debug("Restore login fail: refresh token fail");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("InitLogin Exception：" + ex.Message);
                }

                // The flag is set before the event is raised, so a subscriber that attaches after
                // the event can still see IsReady. Ready is raised once, on a pool thread.
                IsReady = true;
                Ready?.Invoke(this, EventArgs.Empty);
            });
        }

        #endregion

        #region 接口实现

        public bool IsReady { get; private set; }

        public event EventHandler Ready;

        /// <summary> 国家区号，启动时未获取到则重新请求 </summary>
        public IEnumerable<Country> Countries => countries ?? RequestCountries();

        /// <summary>
        /// Set only by UserLogin and cleared by UserLogout.
        /// </summary>
        public string AccessToken { get; private set; }

        /// <summary> 登录 </summary>
        public void UserLogin(string token)
        {
            AccessToken = token;
            // The network service holds the token before UserLoginSuccess goes out.
            networkService.SetToken(token);
            // Saves the refresh token that InitLogin reads back at the next start.
            appHelper.SaveFile(appHelper.EncryptBase64(refreshToken ?? ""), LoginPath);
            messageBus.Publish<UserLoginSuccess>(new UserLoginSuccess(token));
            // 登录后按新的授权刷新插件列表
            shopService.RefreshPluginList();
        }

        /// <summary> 注销 </summary>
        public void UserLogout()
        {
            AccessToken = null;
            refreshToken = null;
            networkService.SetToken(null);
            // An empty file makes InitLogin skip the restore at the next start.
            appHelper.SaveFile("", LoginPath);
            userConfig.UpdateUser(null);
            messageBus.Publish<UserLogoutSuccess>(new UserLogoutSuccess());
        }

        /// <summary> 请求国家区号 </summary>
        public IEnumerable<Country> RequestCountries()
        {
            try
            {
                string url = LoginHost + networkConfig.LoginCountries;
                string result = HttpGetAsync(url);
                // Failures from appHelper are recognised by their text: an empty result, or one
                // that contains "Exception" or "StatusCode".
                if (string.IsNullOrEmpty(result) || result.Contains("Exception") || result.Contains("StatusCode"))
                {
                    logger.Error("RequestCountries Error - " + result);
                    return null;
                }

                // The server wraps every reply in an envelope with Success, Errors and Data.
                ResponseResult<List<Country>> responseResult = appHelper.DeserializeObject<ResponseResult<List<Country>>>(result);
                if (!responseResult.Success)
                {
                    string errString = "";
                    foreach (var err in responseResult.Errors)
                    {
                        // Each error adds one "code:description" line, so two errors log as two
                        // lines.
                        errString += err.Code + ":" + err.Description + "\n";
                    }
                    logger.Error("RequestCountries Error - " + errString);
                    return null;
                }

                // The list is cached only after a successful reply.
                countries = responseResult.Data;
                return responseResult.Data;
            }
            catch (Exception ex)
            {
                var errMsg = "RequestCountries Exception：" + ex.Message;
                logger.Error(errMsg);
                return null;
            }
        }

        /// <summary> 请求会话，返回原始JSON </summary>
        public string RequestSession()
        {
            string url = LoginHost + networkConfig.LoginSession;
            string result = HttpGetAsync(url);
            if (string.IsNullOrEmpty(result) || result.Contains("Exception") || result.Contains("StatusCode"))
            {
                logger.Error("RequestSession Error - " + result);
            }
            // The raw text is returned even after a logged failure, so the caller parses the
            // result or rejects it.
            return result;
        }

        /// <summary> 请求图形验证码图片 </summary>
        public object RequestImageCode(string session)
        {
            try
            {
                // The session is escaped because it goes into the query string.
                string url = LoginHost + networkConfig.LoginImageCode + "?session=" + Uri.EscapeDataString(session);
                HttpClient httpClient = networkService.CreateHttpClient();
                // Result blocks the calling thread until the reply arrives, so this method belongs
                // on a worker.
                var response = httpClient.GetAsync(url).Result;
                if (!response.IsSuccessStatusCode)
                {
                    logger.Error($"RequestImageCode Error - StatusCode：{response.StatusCode}");
                    return null;
                }

                byte[] data = response.Content.ReadAsByteArrayAsync().Result;
                // The caller gets the image bytes as a MemoryStream positioned at 0.
                return new MemoryStream(data);
            }
            catch (Exception ex)
            {
                var errMsg = "RequestImageCode Exception：" + ex.Message;
                logger.Error(errMsg);
                return null;
            }
        }

        /// <summary> 请求短信验证码，返回原始JSON </summary>
        public string RequestMessageCode(string session, string phoneNumber, string imageCode)
        {
            Dictionary<string, object> paramDict = new Dictionary<string, object>
            {
                { "session", session },                          // 会话
                { "phone", phoneNumber },                        // 区号 手机号
                { "imageCode", imageCode }                       // 图形验证码
            };
            string param = JsonConvert.SerializeObject(paramDict);

            string url = LoginHost + networkConfig.LoginMessageCode;
            string result = HttpPostAsync(url, param);
            if (string.IsNullOrEmpty(result) || result.Contains("Exception") || result.Contains("StatusCode"))
            {
                logger.Error("RequestMessageCode Error - " + result);
            }
            return result;
        }

        /// <summary> 用短信验证码换取token，失败返回"Error：服务器消息" </summary>
        public string RequestToken(string phoneNmuber, string messageCode)
        {
            try
            {
                HttpClient httpClient = networkService.CreateHttpClient();
                // With PostBody, the client id travels in the form body; no secret is set here.
                var request = new TokenRequest
                {
                    Address = LoginHost + networkConfig.LoginToken,
                    ClientId = networkConfig.LoginClientId,
                    ClientCredentialStyle = ClientCredentialStyle.PostBody,
                    GrantType = GrantType_SMS
                };
                // These are extra form fields that the sms grant needs next to the standard ones.
                request.Parameters.Add("phone", phoneNmuber);
                request.Parameters.Add("code", messageCode);

                var response = httpClient.RequestTokenAsync(request).Result;
                if (response.IsError)
                {
                    logger.Error($"RequestToken Error - {response.ErrorType}:{response.Error} {response.ErrorDescription}");
                    // The caller tells the outcomes apart by prefix, and each prefix uses a
                    // full-width colon. "Exception：…" marks a transport failure and "Error：…" a
                    // server refusal; a server reply "invalid code" becomes "Error：invalid code".
                    // Any other text is the access token.
                    if (response.ErrorType == ResponseErrorType.Exception)
                    {
                        return "Exception：" + response.Error;
                    }
                    return "Error：" + (response.ErrorDescription ?? response.Error);
                }

                // The refresh token is only kept here; it reaches disk when UserLogin runs.
                refreshToken = response.RefreshToken;
                return response.AccessToken;
            }
            catch (Exception ex)
            {
                var errMsg = "RequestToken Exception：" + ex.Message;
                logger.Error(errMsg);
                // The returned message starts with "RequestToken Exception", so callers that check
                // for "Exception" treat it as a failure.
                return errMsg;
            }
        }

        /// <summary> 请求用户信息 </summary>
        public UserResult RequestUser(string accessToken)
        {
            try
            {
                string url = UserHost + networkConfig.UserInfo;
                HttpClient httpClient = networkService.CreateHttpClient();
                // The bearer token is set on this one client only.
                httpClient.SetBearerToken(accessToken);
                string result = appHelper.HttpGetAsync(httpClient, url);
                if (string.IsNullOrEmpty(result) || result.Contains("Exception") || result.Contains("StatusCode"))
                {
                    logger.Error("RequestUser Error - " + result);
                    return null;
                }

                ResponseResult<UserResult> responseResult = appHelper.DeserializeObject<ResponseResult<UserResult>>(result);
                if (!responseResult.Success)
                {
                    string errString = "";
                    foreach (var err in responseResult.Errors)
                    {
                        errString += err.Code + ":" + err.Description + "\n";
                    }
                    logger.Error("RequestUser Error - " + errString);
                    return null;
                }

                return responseResult.Data;
            }
            catch (Exception ex)
            {
                var errMsg = "RequestUser Exception：" + ex.Message;
                logger.Error(errMsg);
                return null;
            }
        }

        /// <summary> 用refreshToken换取新的token </summary>
        public bool RefreshToken(string refreshToken, out string new_token)
        {
            // The parameter has the same name as the field, so the field is reached only through
            // this.
            new_token = null;
            try
            {
                HttpClient httpClient = networkService.CreateHttpClient();
                var response = httpClient.RequestRefreshTokenAsync(new RefreshTokenRequest
                {
                    Address = LoginHost + networkConfig.LoginToken,
                    ClientId = networkConfig.LoginClientId,
                    ClientCredentialStyle = ClientCredentialStyle.PostBody,
                    RefreshToken = refreshToken
                }).Result;
                if (response.IsError)
                {
                    logger.Error($"RefreshToken Error - {response.ErrorType}:{response.Error} {response.ErrorDescription}");
                    return false;
                }

                // 服务器未返回新的refreshToken时继续使用原来的
                this.refreshToken = response.RefreshToken ?? refreshToken;
                new_token = response.AccessToken;
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("RefreshToken Exception：" + ex.Message);
                return false;
            }
        }

        #endregion

        #region 帮助函数

        /// <summary> 登录域名，境外线路使用海外域名 </summary>
        private string LoginHost => cdnService.CurrentLine == CDNType.Global ? networkConfig.LoginGlobalHost : networkConfig.LoginHost;

        /// <summary> 用户域名，境外线路使用海外域名 </summary>
        private string UserHost => cdnService.CurrentLine == CDNType.Global ? networkConfig.UserGlobalHost : networkConfig.UserHost;

        /// <summary> Http Get Async </summary>
        private string HttpGetAsync(string url)
        {
            // Every request uses a fresh client from the network service.
            HttpClient httpClient = networkService.CreateHttpClient();

            string response = appHelper.HttpGetAsync(httpClient, url);
            return response;
        }

        /// <summary> Http Post Async </summary>
        private string HttpPostAsync(string url, string paramJson)
        {
            HttpClient httpClient = networkService.CreateHttpClient();
            string response = appHelper.HttpPostAsync(httpClient, url, paramJson);
            return response;
        }
        #endregion
    }
}
