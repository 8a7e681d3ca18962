/*
 * View model for a phone-number login window. It loads a country code list and a login session
 * with an image captcha, lets the user request an SMS code, and then trades the phone number and
 * SMS code for a token whose user data is stored before the window closes. Every service call runs
 * on a Task.Run worker, and all feedback goes through ShowMessage, which marshals to the
 * dispatcher. The handlers share currentSession, which TryRequestSession sets and the SMS request
 * reads, plus selectedCountry and the sendTime throttle. OwnerWindow should be assigned so
 * dragging, closing and message boxes have a window, and closing that window ends the CDN line
 * subscription.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using Calabash.Util.Win32;
using Newtonsoft.Json.Linq;
using torsavia.Abstract;
using torsavia.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Calabash.UI.Controls;
using System.Text.RegularExpressions;

namespace torsavia.UI.ViewModels
{
    /// <summary>
    /// 登录
    /// </summary>
    [Calabash.Common.Inject(Calabash.Common.LifetimeType.InstancePerDependency, typeof(IViewModel), "torsavia.login", null)]
    public class Login : ViewModel, ILoginWindow
    {
        #region 字段

        /// <summary>
        /// Injected services kept for the instance's lifetime; the logger is created from the
        /// provider in the constructor.
        /// </summary>
        private readonly Calabash.Common.ILogger logger;
        private readonly Calabash.Common.IMessageBus messageBus;
        private readonly ILoginService loginService;
        private readonly IUserConfig userInfo;
        private readonly IAppConfig appConfig;
        private readonly ICDNService cdnService;
        private readonly IMessageBoxHelper messageBoxHelper;

        /// <summary>
        /// Stays null until the country list loads; CheckRequest refuses both the SMS and login
        /// requests while it is null.
        /// </summary>
        private Country selectedCountry;
        private IEnumerable<Country> countries;
        private ImageSource messageCodeSource;
        /// <summary>
        /// Maps the integer values used by CurrentLine to display labels; CurrentLine casts the
        /// same integers to CDNType.
        /// </summary>
        private Dictionary<int, string> cdnLines;
        /// <summary>
        /// Only OwnerWindow sets this, so it is null until then; dragging and closing use ?. to
        /// skip a missing window.
        /// </summary>
        private Window window;
        private string phoneNumber = "";
        private string imageCode = "";
        private string messageCode = "";
        /// <summary>
        /// Default caption, which ChangeButtonState restores when its countdown reaches zero.
        /// </summary>
        private string getMessageCodeButtonContent = "获取短信验证码";
        private bool getMessageCodeButtonEnabled = true;

        #endregion 字段

        #region 构造方法

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="loggerProvider"></param>
        public Login(Calabash.Common.ILoggerProvider loggerProvider,
            Calabash.Common.IMessageBus messageBus,
            ILoginService loginService,
            IUserConfig userInfo,
            IAppConfig appConfig,
            ICDNService cdnService,
            IMessageBoxHelper messageBoxHelper)
        {
            // The logger is named after the runtime type name.
            this.logger = loggerProvider.GetLogger(this.GetType().Name);
            this.messageBus = messageBus;
            this.loginService = loginService;
            this.userInfo = userInfo;
            this.appConfig = appConfig;
            this.cdnService = cdnService;
            this.messageBoxHelper = messageBoxHelper;

            // Each command forwards its parameter to the matching private handler below.
            TitleBarDrag = new CalabashCommand(OnTitleBarDrag);
            CloseClick = new CalabashCommand(OnCloseClick);
            CodeImageClick = new CalabashCommand(OnCodeImageClick);
            GetMessageCodeButtonClick = new CalabashCommand(OnGetMessageCodeButtonClick);
            LoginButtonClick = new CalabashCommand(OnLoginButtonClick);
            TextBoxPreviewTextInput = new CalabashCommand(OnTextBoxPreviewTextInput);
            ProtocolClick = new CalabashCommand(OnProtocolClick);
            AgreeClick = new CalabashCommand(OnAgreeClick);
            HelpClick = new CalabashCommand(OnHelpCkick);

            // The subscription stays active until the owner window's Closing event removes it in
            // OwnerWindow.
            this.messageBus.Subscre<CDNLineChanged>(OnCDNLineChanged, 9999);

            // Fixed labels for the three line values 0, 1 and 2 exposed through CDNLines.
            cdnLines = new Dictionary<int, string>();
            cdnLines.Add(0, "智能");
            cdnLines.Add(1, "内地");
            cdnLines.Add(2, "境外");

            // Both requests start on worker threads at construction, so their results or error
            // messages can arrive before OwnerWindow is set.
            Init();
        }

        /// <summary>
        /// After a line switch the bound CurrentLine is refreshed and Init runs again; because
        /// TryRequestCountries returns early once Countries is set, a loaded country list is kept
        /// and only a new session and captcha are fetched.
        /// </summary>
        private void OnCDNLineChanged(CDNLineChanged message)
        {
            logger.Debug("Current CDN line changed, retry request countries and session");
            TriggerPropertyChanged(nameof(CurrentLine));
            Init();
        }

        private void Init()
        {
            //请求国家区号
            TryRequestCountries();
            //请求信息
            TryRequestSession();
        }

        /// <summary>
        /// 尝试请求全球区号 如果会话中已经有区号信息则直接使用区号信息、不从服务器重新请求
        /// </summary>
        private void TryRequestCountries()
        {
            // Runs on a worker so the service read does not block the UI thread.
            Task.Run(() =>
            {
                // An already loaded list is reused, so later Init calls do not re-fetch countries.
                if (Countries != null)
                {
                    return;
                }

                var countries = loginService.Countries;

                // A null or empty list counts as a failure, and SelectedCountry stays unset.
                // CheckRequest then refuses login and SMS requests until a country is selected.
                if (countries != null && countries.Count() != 0)
                {
                    Countries = countries;
                    // The first country in the service's order becomes the default selection.
                    SelectedCountry = Countries.FirstOrDefault();
                }
                else
                {
                    ShowMessage("国家区号获取失败，请检查网络连接，例如关闭加速器、代理等。");
                }
            });
        }

        /// <summary>
        /// 请求登录
        /// </summary>
        private void TryRequestSession()
        {
            // Worker thread; each failure path either shows a message or only logs, and never
            // throws to the caller.
            Task.Run(() =>
            {
                try
                {
                    var result = loginService.RequestSession();
                    // An empty result, or a response containing the "StatusCode" or "Exception"
                    // markers, is treated as a failed request and shown to the user.
                    if (string.IsNullOrEmpty(result))
                    {
                        ShowMessage("图形验证码获取失败，请检查网络连接！");
                        return;
                    }
                    else if (result.Contains("StatusCode") || result.Contains("Exception"))
                    {
                        ShowMessage($"图形验证码获取失败！{result} 请检查网络，例如关闭加速器、代理等。");
                        return;
                    }
                    else
                    {
                        // The response is JSON whose "session" field becomes currentSession; a
                        // missing field throws and lands in the catch, which logs without showing
                        // a message.
                        var data = JObject.Parse(result);
                        currentSession = data["session"].Value<string>();

                        // The captcha image is fetched for the session just stored, so image and
                        // session always belong together.
                        var imagecodeStream = loginService.RequestImageCode(currentSession);

                        // Only a Stream result is decoded; any other value leaves the previous
                        // captcha image in place.
                        if (imagecodeStream is System.IO.Stream stream)
                        {
                            var converter = new ImageSourceConverter();
                            MessageCodeSource = (ImageSource)converter.ConvertFrom(imagecodeStream);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged only; the user sees no message for them.
                    var msg = "TryRequestSession Exception：" + ex.Message;
                    this.logger.Error(msg);
                }
            });
        }

        #endregion 构造方法

        #region 事件

        /// <summary>
        /// 标题栏按下，可以拖动窗口
        /// </summary>
        /// <param name="obj"></param>
        private void OnTitleBarDrag(object obj)
        {
            // DragMove throws InvalidOperationException when the primary mouse button is not
            // pressed, so failures are swallowed.
            try
            {
                window?.DragMove();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 点击关闭按钮
        /// </summary>
        /// <param name="obj"></param>
        private void OnCloseClick(object obj)
        {
            // Publishing runs on a worker while closing runs on the dispatcher; OnLoginButtonClick
            // calls this method from a worker thread, and window methods need the UI thread.
            Task.Run(() =>
            {
                messageBus.Publish<LoginWindowClose>(new LoginWindowClose());
            });
            Application.Current.Dispatcher.Invoke(() =>
            {
                window?.Close();
            });
        }

        /// <summary>
        /// 点击验证码
        /// </summary>
        /// <param name="obj"></param>
        private void OnCodeImageClick(object obj)
        {
            // A click fetches a fresh session as well as a new image, replacing currentSession.
            TryRequestSession();
        }

        /// <summary>
        /// Empty until a session response is parsed; the SMS request sends whatever value is
        /// current.
        /// </summary>
        private string currentSession = "";
        /// <summary>
        /// Starts at midnight today so the first SMS click always passes the three-second throttle.
        /// </summary>
        private DateTime sendTime = DateTime.Today;

        /// <summary>
        /// 点击获取短信验证码
        /// </summary>
        /// <param name="obj"></param>

        private void OnGetMessageCodeButtonClick(object obje)
        {
            // The SMS request checks phone, country and image code, but not the SMS code or
            // agreement.
            if (!CheckRequest())
            {
                return;
            }
            DateTime now = DateTime.Now;

            // Clicks within three seconds of the last accepted click are ignored silently; a click
            // 1.5 seconds after one that passed returns here.
            if ((now - sendTime).TotalSeconds < 3)
            {
                return;
            }

            // The time is recorded before the request, so a failed request also starts the
            // three-second window.
            sendTime = now;

            Task.Run(() =>
            {
                try
                {
                    string countryCode = selectedCountry.Code;
                    // The phone is sent as the country code, a space and the digits, for example
                    // "+86" followed by a space and the number.
                    var result = loginService.RequestMessageCode(this.currentSession, countryCode + " " + phoneNumber, this.imageCode);
                    // Empty text, the "StatusCode" marker and the "Exception" marker are each
                    // treated as transport failures before any JSON parsing.
                    if (string.IsNullOrEmpty(result))
                    {
                        ShowMessage("请检查网络连接！");
                        return;
                    }
                    else if (result.Contains("StatusCode"))
                    {
                        ShowMessage("请检查网络连接！" + result);
                        return;
                    }
                    else if (result.Contains("Exception"))
                    {
                        ShowMessage(result);
                        return;
                    }
                    else
                    {
                        var data = JObject.Parse(result);

                        // On success the countdown starts; on failure the server's "msg" is shown
                        // and a new session and captcha are requested, because the old image code
                        // is not reused.
                        var isSuccess = data["success"].Value<bool>();
                        if (isSuccess)
                        {
                            ChangeButtonState();
                            return;
                        }
                        else
                        {
                            var msg = data["msg"].Value<string>();
                            ShowMessage(msg);
                            TryRequestSession();
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    var msg = "GetMessageCode Exception：" + ex.Message;
                    this.logger.Error(msg);
                }
            });
        }

        /// <summary>
        /// Disables the SMS button and counts down on a worker, updating the bound caption once per
        /// second.
        /// </summary>
        private void ChangeButtonState()
        {
            GetMessageCodeButtonEnabled = false;
            Task task = Task.Run(() =>
            {
                // Decrements before displaying, so the first caption is "59秒后重新获取"; when the value
                // reaches 0 the default caption is restored and the button re-enabled, about 60
                // seconds later.
                var seconds = 60;
                while (seconds > 0)
                {
                    seconds--;
                    var msg = seconds == 0 ? "获取短信验证码" : $"{seconds}秒后重新获取";
                    // Bound properties are updated through the dispatcher because the loop runs on
                    // a worker thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        GetMessageCodeButtonContent = msg;
                        if (seconds == 0)
                        {
                            GetMessageCodeButtonEnabled = true;
                        }
                    });
                    System.Threading.Thread.Sleep(1000);
                }
            });
        }

        /// <summary>
        /// 点击登录
        /// </summary>
        /// <param name="obj"></param>
        private void OnLoginButtonClick(object obj)
        {
            // Login additionally requires the SMS code and the agreement toggle.
            if (!CheckRequest(true, true))
            {
                return;
            }
            Task.Run(() =>
            {
                try
                {
                    string countryCode = selectedCountry.Code;
                    // Same "code space digits" phone format as the SMS request, paired with the
                    // entered SMS code.
                    var result = loginService.RequestToken(countryCode + " " + phoneNumber, messageCode);

                    if (string.IsNullOrEmpty(result))
                    {
                        ShowMessage("发生错误请检查网络连接，如需帮助请联系客服。");
                        return;
                    }
                    // The text markers are checked in order: "Exception" gives a generic message,
                    // and "Error" shows the server text instead.
                    if (result.Contains("Exception"))
                    {
                        ShowMessage("发生错误请检查网络连接，如需帮助请联系客服。");
                        return;
                    }

                    if (result.Contains("Error"))
                    {
                        // The "Error：" prefix with its full-width colon is stripped, so a result
                        // "Error：X" shows "X！".
                        var no = result.Replace("Error：", "");
                        ShowMessage($"{no}！");
                        return;
                    }

                    // Any other non-empty result is taken as the token and used to request the
                    // user.
                    UserResult user = loginService.RequestUser(result);
                    if (user == null)
                    {
                        logger.Debug("login service request user is null");
                        ShowMessage("请求获取用户信息失败，服务器发生异常，如需帮助请联系客服。");
                        return;
                    }
                    // The user is stored first; only if that succeeds is the token passed to
                    // UserLogin and the window closed, which also publishes LoginWindowClose.
                    if (userInfo.UpdateUser(user))
                    {
                        loginService.UserLogin(result);
                        OnRedirect();
                        OnCloseClick(null);
                    }
                    else
                    {
                        logger.Debug("update user info fail");
                        ShowMessage("请求获取用户信息失败，服务器发生异常，如需帮助请联系客服。");
                    }
                }
                catch (Exception ex)
                {
                    var msg = "Login Exception：" + ex.Message;
                    this.logger.Error(msg);
                }
            });
        }

        /// <summary>
        /// 检查请求登录用户信息是否填写正确
        /// </summary>
        /// <param name="isCheckMessageCode">是否检查短信验证码</param>
        /// <param name="isCheckProtocol">是否检查协议</param>
        /// <returns></returns>
        private bool CheckRequest(bool isCheckMessageCode = false, bool isCheckProtocol = false)
        {
            // Spaces are removed from the field directly, without raising PropertyChanged, so the
            // bound text box can still show them.
            this.phoneNumber = this.phoneNumber.Replace(" ", "");
            if (string.IsNullOrWhiteSpace(phoneNumber))
            {
                ShowMessage("手机号不能为空！");
                return false;
            }

            // With no country loaded there is no code to send.
            if (selectedCountry == null)
            {
                ShowMessage("国家区号获取失败，请检查网络连接，例如关闭加速器、代理等。");
                return false;
            }

            // For "+86" the number must be 11 digits starting with 1 and then 3 to 9, so
            // "13912345678" passes and "12912345678" fails.
            if (selectedCountry.Code == "+86")
            {
                Regex regex = new Regex("^1[3-9][0-9]{9}$");
                if (!regex.IsMatch(phoneNumber))
                {
                    ShowMessage("手机号格式错误！");
                    return false;
                }
            }
            else if (phoneNumber.Length < 4 || phoneNumber.Length > 15)
            {
                ShowMessage("手机号格式错误！");
                return false;
            }

            // The image code is required for both requests; checks run in order and only the first
            // failure's message is shown.
            if (string.IsNullOrWhiteSpace(imageCode))
            {
                ShowMessage("图形验证码不能为空！");
                return false;
            }

            if (isCheckMessageCode && string.IsNullOrWhiteSpace(messageCode))
            {
                ShowMessage("短信验证码不能为空！");
                return false;
            }

            if (isCheckProtocol && !IsAgree)
            {
                ShowMessage("请先同意服务协议！");
                return false;
            }
            return true;
        }

        /// <summary>
        /// 同意用户协议
        /// </summary>
        /// <param name="obj"></param>
        private void OnAgreeClick(object obj)
        {
            // IsAgree's private setter raises no notification, so the change is announced here on
            // the dispatcher.
            IsAgree = !IsAgree;
            Application.Current.Dispatcher.Invoke(() =>
            {
                TriggerPropertyChanged(nameof(IsAgree));
            });
        }

        /// <summary>
        /// 点击打开用户协议
        /// </summary>
        /// <param name="obj"></param>
        private void OnProtocolClick(object obj)
        {
            var url = "https://www.passport-terms.example/passportprotocol/passportprotocol.html";
            // ShellExecute with "open" hands the URL to the system's default handler.
            Win32Helper.ShellExecute(IntPtr.Zero, "open", url, null, null, ShowCommands.SW_SHOWNORMAL);
        }

        /// <summary>
        /// 点击打开问题帮助
        /// </summary>
        /// <param name="obj"></param>
        private void OnHelpCkick(object obj)
        {
            // The help target comes from app configuration rather than a fixed address.
            var url = appConfig.QQLink;
            Win32Helper.ShellExecute(IntPtr.Zero, "open", url, null, null, ShowCommands.SW_SHOWNORMAL);
        }
        #endregion 事件

        #region 属性

        /// <summary>
        /// 提示
        /// </summary>
        /// <param name="content"></param>
        private void ShowMessage(string content)
        {
            // Dispatcher.Invoke is synchronous, so a worker thread calling this waits until the
            // helper call returns on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                messageBoxHelper.ShowMessage(this.window, content, "提示", null);
            });
        }

        /// <summary>
        /// 设置文本框可输入类型
        /// </summary>
        /// <param name="obj"></param>
        private void OnTextBoxPreviewTextInput(object obj)
        {
            if (obj is TextCompositionEventArgs e)
            {
                // Setting Handled cancels any typed text containing a non-digit, so bound fields
                // using this command accept digits only.
                Regex re = new Regex("[^0-9]+");
                e.Handled = re.IsMatch(e.Text);
            }
        }

        public System.Windows.Window OwnerWindow
        {
            set
            {
                // Each assignment also hooks Closing, so closing the window drops the CDN line
                // subscription made in the constructor.
                window = value;
                window.Closing += (object o, System.ComponentModel.CancelEventArgs e) =>
                {
                    messageBus.Desubscre<CDNLineChanged>(OnCDNLineChanged);
                };

            }
        }

        /// <summary>
        /// 进行跳转
        /// </summary>
        private void OnRedirect()
        {
        }

        #endregion 属性

        #region WPF绑定属性

        /// <summary>
        /// Command properties are get-only and assigned once in the constructor for XAML binding.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public ICommand TitleBarDrag { get; }

        [Obfuscation(Exclude = true)]
        public ICommand CloseClick { get; }

        [Obfuscation(Exclude = true)]
        public ICommand CodeImageClick { get; }

        [Obfuscation(Exclude = true)]
        public ICommand GetMessageCodeButtonClick { get; }

        [Obfuscation(Exclude = true)]
        public ICommand LoginButtonClick { get; }

        [Obfuscation(Exclude = true)]
        public ICommand TextBoxPreviewTextInput { get; }

        [Obfuscation(Exclude = true)]
        public ICommand AgreeClick { get; }

        [Obfuscation(Exclude = true)]
        public ICommand ProtocolClick { get; }

        [Obfuscation(Exclude = true)]
        public ICommand HelpClick { get; }

        /// <summary>
        /// The text properties below raise PropertyChanged on every set, even when the value is
        /// unchanged.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public string PhoneNumber
        {
            get
            {
                return phoneNumber;
            }
            set
            {
                phoneNumber = value;
                TriggerPropertyChanged(nameof(PhoneNumber));
            }
        }

        [Obfuscation(Exclude = true)]
        public string ImageCode
        {
            get
            {
                return imageCode;
            }
            set
            {
                imageCode = value;
                TriggerPropertyChanged(nameof(ImageCode));
            }
        }

        [Obfuscation(Exclude = true)]
        public string MessageCode
        {
            get
            {
                return messageCode;
            }
            set
            {
                messageCode = value;
                TriggerPropertyChanged(nameof(MessageCode));
            }
        }

        [Obfuscation(Exclude = true)]
        /// <summary>
        /// 跳转方式
        /// </summary>
        public string Redirect { get; set; }

        [Obfuscation(Exclude = true)]
        public string GetMessageCodeButtonContent
        {
            get
            {
                return getMessageCodeButtonContent;
            }
            set
            {
                getMessageCodeButtonContent = value;
                TriggerPropertyChanged(nameof(GetMessageCodeButtonContent));
            }
        }

        /// <summary>
        /// ChangeButtonState toggles this off for the countdown and back on at zero.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public bool GetMessageCodeButtonEnabled
        {
            get
            {
                return getMessageCodeButtonEnabled;
            }
            set
            {
                getMessageCodeButtonEnabled = value;
                TriggerPropertyChanged(nameof(GetMessageCodeButtonEnabled));
            }
        }

        /// <summary>
        /// Set from TryRequestSession with the decoded captcha stream.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public ImageSource MessageCodeSource
        {
            get
            {
                return messageCodeSource;
            }
            set
            {
                messageCodeSource = value;
                TriggerPropertyChanged(nameof(MessageCodeSource));
            }
        }

        /// <summary>
        /// Only OnAgreeClick changes this, and login is refused while it is false.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public bool IsAgree { get; private set; } = false;
        /// <summary>
        /// Null until the first successful load; once non-null TryRequestCountries no longer
        /// re-fetches.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public IEnumerable<Country> Countries
        {
            get
            {
                return countries;
            }
            set
            {
                countries = value;
                TriggerPropertyChanged(nameof(Countries));
            }
        }

        [Obfuscation(Exclude = true)]
        public Country SelectedCountry
        {
            get
            {
                return selectedCountry;
            }
            set
            {
                selectedCountry = value;
                TriggerPropertyChanged(nameof(SelectedCountry));
            }
        }

        /// <summary>
        /// Exposes the fixed line labels for a selector bound to CurrentLine.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public IDictionary<int, string> CDNLines => cdnLines;

        [Obfuscation(Exclude = true)]
        public int CurrentLine
        {
            // The getter reads the service's current line as an int; the setter casts back to
            // CDNType and asks the service to switch, and the view then refreshes in
            // OnCDNLineChanged when that message arrives.
            get => (int)cdnService.CurrentLine;
            set
            {
                var type = (CDNType)value;
                cdnService.ChangeLine(type);
            }
        }

        #endregion WPF绑定属性
    }
}
