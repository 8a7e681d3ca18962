/*
 * Runs the WPF application for the plugin and coordinates its windows. OnStartup merges resource
 * dictionaries, creates the tray icon, subscribes to bus messages and starts component
 * initialization, sending its progress to the startup controller. Handlers for those messages open
 * the main, login, charge, renew and ad windows, each centered on or placed against the screen
 * that holds the host window. Plugin authority failures are handled one at a time through
 * isHandling. That flag stays set while a prompt, login window or charge window is open, and
 * EndHandle clears it. The renew and ad tips run on delayed background tasks and store what they
 * showed in a JSON notice file, so a renew tip is not repeated on the same date and an ad is not
 * repeated for the same Update value. On exit, any daemon process started from the app-data folder
 * is killed.
 */
using torsavia.Abstract;
using torsavia.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using Calabash.Common.Messages;
using System.Windows.Interop;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using Calabash.Util.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace torsavia.UI
{
    /// <summary>
    /// Registered with a singleton lifetime, so the window-open flags and isHandling below are
    /// shared by every message handler.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class App : System.Windows.Application, ICalabashApplication
    {
        /// <summary>
        /// Static lock that guards both claiming isHandling in OnPluginAuthorityFailed and
        /// releasing it in EndHandle.
        /// </summary>
        private static readonly object lockObject = new object();
        private readonly ILogger logger;
        private readonly ICalabashServiceProvider serviceProvider;
        private readonly IComponentManger componetManger;
        private readonly IMessageBus messageBus;
        private readonly ICalabashModule module;
        private readonly ILoginService loginService;
        private readonly IShopService shopService;
        private readonly IUserConfig userInfo;
        private readonly IPluginMessageControl messageControl;
        private readonly IMessageBoxHelper messageBoxHelper;
        private readonly ITorsaViaHelper torsaviaHelper;
        private readonly IAppHelper appHelper;
        private readonly IAppConfig appConfig;
        private readonly IReportService reportService;
        /// <summary>
        /// Resolved in OnStartup rather than in the constructor; the progress and message callbacks
        /// use it, and they are attached only after it is assigned.
        /// </summary>
        private IStartupController startupController;
        private UIElement notifyIcon;
        /// <summary>
        /// Set inside the dispatcher call when a login window is created, and reset only by
        /// OnLoginWindowClose; it keeps a second login window from opening.
        /// </summary>
        private bool isLoginWindowOpened = false;
        /// <summary>
        /// Same rule as the login flag, for charge windows; it is reset only by
        /// OnChargeWindowClose.
        /// </summary>
        private bool isChargeWindowOpened = false;
        /// <summary>
        /// True from the moment an authority failure is claimed until EndHandle runs, and further
        /// PluginAuthorityFailed messages are dropped while it is set. It is volatile so the
        /// unlocked first check sees writes made on other threads.
        /// </summary>
        private volatile bool isHandling = false;

        [DllImport("obs-frontend-api.dll", EntryPoint = "obs_frontend_get_main_window_handle", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern IntPtr obs_frontend_get_main_window_handle();

        public ICalabashServiceProvider ServiceProvider => this.serviceProvider;

        public App(
            ICalabashServiceProvider serviceProvider,
            ILoggerProvider loggerProvider,
            ICalabashModule calabashModule,
            IComponentManger componentManger,
            IMessageBus messageBus,
            ILoginService loginService,
            IShopService shopService,
            IUserConfig userInfo,
            IAppHelper appHelper,
            IAppConfig appConfig,
            IPluginMessageControl messageControl,
            IMessageBoxHelper messageBoxHelper,
            ITorsaViaHelper torsaviaHelper,
            IReportService reportService)
        {
            this.logger = loggerProvider.GetLogger("TORSAVIA APP");
            this.messageBus = messageBus;
            this.serviceProvider = serviceProvider;
            this.componetManger = componentManger;
            this.module = calabashModule;
            this.loginService = loginService;
            this.shopService = shopService;
            this.userInfo = userInfo;
            this.messageControl = messageControl;
            this.messageBoxHelper = messageBoxHelper;
            this.torsaviaHelper = torsaviaHelper;
            this.appHelper = appHelper;
            this.appConfig = appConfig;
            this.reportService = reportService;
            // 先加载组件
            this.serviceProvider.GetService<ICDNService>();
            // The resolved instances are not kept; resolving them only causes them to be
            // constructed when App is.
            this.serviceProvider.GetService<IPluginConfigService>();
            this.serviceProvider.GetService<IDanmuSessionFactory>();
        }

        /// <summary>
        /// Starts at construction time, so RefreshPlugins treats the first five minutes after
        /// launch like a recent close and requests no new list.
        /// </summary>
        private DateTime mainWindowCloseTime = DateTime.Now;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Closing windows never ends the process; the app ends through the Shutdown calls in
            // OnOBSExit and OnComponetInitializeError.
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            AppDomain.CurrentDomain.UnhandledException += this.OnUnhandledException;
            this.AddResourceDictionary();
            this.notifyIcon = this.CreateNotifyIcon();
            (this.notifyIcon as H.NotifyIcon.TaskbarIcon)?.ForceCreate(false);
            // All handlers are subscribed before AppStarting is published and before Initialize
            // runs, so no initialization messages are missed. The completion handler gets priority
            // 1 while all others get 9999.
            messageBus.Subscre<ShowPluginDetail>(OnShowPluginDetail, 9999);
            messageBus.Subscre<OBSExit>(OnOBSExit, 9999);
            messageBus.Subscre<UserUpdateSuccess>(OnUserUpdateSuccess, 9999);
            messageBus.Subscre<CreateLoginWindow>(OnCreateLoginWindow, 9999);
            messageBus.Subscre<CreateChargeWindow>(OnCreateChargeWindow, 9999);
            messageBus.Subscre<LoginWindowClose>(OnLoginWindowClose, 9999);
            messageBus.Subscre<ChargeWindowClose>(OnChargeWindowClose, 9999);
            messageBus.Subscre<PluginAuthorityFailed>(OnPluginAuthorityFailed, 9999);
            messageBus.Subscre<CreateMainWindow>(OnCreateMainWindow, 9999);
            messageBus.Subscre<MainWindowClose>(OnMainWindowClose, 9999);
            messageBus.Subscre<ComponetInitializeError>(OnComponetInitializeError, 9999);
            messageBus.Subscre<ComponetInitializeCompleted>(OnComponetInitializeCompleted, 1);
            messageBus.Publish(new AppStarting());
            // Assigned before Initialize can raise OnProgress or OnMessage, which both call into
            // this controller.
            this.startupController = this.serviceProvider.GetService<IStartupController>();
            this.componetManger.OnProgress += this.OnStatupProgress;
            this.componetManger.OnMessage += this.OnStatupMessage;
            this.componetManger.Initialize();
        }

        private void OnStatupMessage(string message)
        {
            this.startupController.Message(message);
        }

        private void OnStatupProgress(int total, int completed)
        {
            // Maps component completion into the range 9 to 99. For example, 3 of 10 components
            // gives 0.3 × 90 + 9 = 36, and all components done gives 99.
            var process = ((double)completed / (double)total) * 90 + 9;
            startupController.Process((int)process);
        }

        private void OnShowPluginDetail(ShowPluginDetail message)
        {
            ShowMainWindow();
            // The delayed publish runs off the calling thread so the handler returns at once;
            // ShowPluginDetail2 carries the same plugin id.
            Task.Run(() => {
                Thread.Sleep(1000); // wait for load plugin list
                messageBus.Publish(new ShowPluginDetail2(message.PluginId));
            });
        }

        private void OnOBSExit(OBSExit message)
        {
            try
            {
                // Shutdown has to run on the UI thread. Invoke blocks until it has finished, and
                // any exception is only written to the console.
                this.Dispatcher.Invoke(() => {
                    this.Shutdown();
                });
            }
            catch (Exception err)
            {
                Console.WriteLine($"OnOBSExit Exception:{err.Message}");
            }
        }

        private void OnUserUpdateSuccess(UserUpdateSuccess message)
        {
            StartRenewTip();
        }

        private void OnCreateLoginWindow(CreateLoginWindow message)
        {
            this.CreateLoginWindow(message.Redirect);
        }

        private void OnCreateChargeWindow(CreateChargeWindow message)
        {
            this.CreateChargeWindow(message.PluginId, message.FunctionId);
        }

        private void OnLoginWindowClose(LoginWindowClose message)
        {
            // The login flow started from an authority prompt ends here, so the next
            // PluginAuthorityFailed can be handled; if the user closed the window without logging
            // in, the main window is brought back.
            EndHandle();
            isLoginWindowOpened = false;
            if (!userInfo.IsLogin)
            {
                ShowMainWindow();
            }
        }
        private void ShowMainWindow()
        {
            this.Dispatcher.Invoke(() => {
                // The existing main window is reused only when its title contains "OBS"; otherwise
                // a new one is created. WPF sets MainWindow to the first window created, so it may
                // be some other window.
                if (this.MainWindow != null && this.MainWindow.Title.Contains("OBS"))
                {
                    var obsScreen = GetOBSWindowScreen();
                    this.appHelper.SetWindowInScreenCenter(obsScreen, this.MainWindow);
                    this.MainWindow.Show();
                    this.MainWindow.Activate();
                    // Only a reused window goes through the five-minute refresh check; a newly
                    // created window does not.
                    this.RefreshPlugins();
                }
                else
                {
                    this.CreateMainWindow();
                }
            });
        }

        private void OnChargeWindowClose(ChargeWindowClose message)
        {
            EndHandle();
            isChargeWindowOpened = false;
        }

        private void OnPluginAuthorityFailed(PluginAuthorityFailed pluginAuthorityFailed)
        {
            // A fast unlocked check is followed by a locked re-check, so only one thread claims
            // the flag. If a login or charge window is already open, the handler returns with the
            // flag still set, and that window's close message clears it.
            if (isHandling)
                return;
            lock (lockObject)
            {
                if (isHandling)
                {
                    return;
                }
                if (!isHandling)
                {
                    isHandling = true;
                }
            }
            // 还未接收到用户信息和弹窗计时器信息
            if (!loginService.IsReady || !messageControl.IsReady)
            {
                EndHandle();
                return;
            }

            var pluginId = pluginAuthorityFailed.PluginId;
            var functionId = pluginAuthorityFailed.FunctionId;
            // Key used to throttle tips per plugin function; for example, plugin "a" with function
            // "b" gives "a-b".
            var pluginFunc = pluginId + "-" + functionId;

            // Check time
            var needTip = this.messageControl.IsNeedTip(pluginFunc);
            logger.Debug($"Receive PluginAuthorityFailed Message: {pluginFunc}, NeedTip: {needTip}");
            if (!needTip)
            {
                EndHandle();
                return;
            }

            // Default display name, used when the plugin list is missing or has no entry with this
            // id.
            var pluginName = "当前插件";
            if (shopService.PluginList != null)
            {
                var plugin = shopService.PluginList.FirstOrDefault(x => x.Id == pluginId);
                if (plugin != null)
                {
                    pluginName = plugin.Name;
                }
            }

            if (!userInfo.IsLogin)
            {
                if (!isLoginWindowOpened)
                {
                    // Called before the dialog appears, so it runs whether the user accepts or
                    // declines.
                    this.messageControl.UpdateLocalConfig(pluginFunc);
                    // Invoke blocks this handler until the delegate, including the question
                    // dialog, has finished on the UI thread.
                    this.Dispatcher.Invoke(() => {
                        var obsScreen = GetOBSWindowScreen();
                        var result = this.messageBoxHelper.ShowQuestion(null, $"【{pluginName}】的使用需要您在OBS插件中心登录账号，是否立即登录？", "提示", obsScreen);
                        if (result == MessageBoxResult.OK)
                        {
                            // On OK the flag stays set until the login window's close message
                            // calls EndHandle.
                            this.CreateLoginWindow();
                        }
                        else
                        {
                            EndHandle();
                        }
                    });
                }
                return;
            }

            // 取最新的权限数据确认
            var authority = shopService.RequestAuthoritySingle(pluginId, functionId);

            // A null result counts as a failed request, so the user sees a network message instead
            // of a renew prompt.
            if (authority == null)
            {
                var logMsg = pluginId + "因网络异常导致权限请求失败，不显示授权失败弹窗";
                logger.Debug(logMsg);
                this.Dispatcher.Invoke(() => {
                    var obsScreen = GetOBSWindowScreen();
                    this.messageBoxHelper.ShowMessage(null, $"网络出现异常，请检查网络连接。", "提示", obsScreen);
                });
                EndHandle();
                return;
            }

            // The fresh data shows time left, so the failure came from stale state: the authority
            // change is published again and no dialog is shown.
            if (authority.LeftSeconds > 0)
            {
                var str = $"userId:{authority.UserId} pluginId:{authority.PluginId} functionId:{authority.FunctionId} expireTime:{authority.ExpireTime} leftSeconds:{authority.LeftSeconds}";
                var log = $"用户请求到了权限{str}，再刷一遍user_authority_changed";
                logger.Debug(log);
                this.torsaviaHelper.PublishUserAuthorityChanged();
                EndHandle();
                return;
            }

            // The plugin has expired and no charge window is open: the user is asked to renew, and
            // declining brings up the main window instead.
            if (!isChargeWindowOpened)
            {
                this.messageControl.UpdateLocalConfig(pluginFunc);
                this.Dispatcher.Invoke(() => {
                    var obsScreen = GetOBSWindowScreen();
                    var result = this.messageBoxHelper.ShowQuestion(null, pluginName + "已到期，是否立即续费？", "提示", obsScreen);
                    if (result == MessageBoxResult.OK)
                    {
                        this.CreateChargeWindow(pluginId, functionId);
                    }
                    else
                    {
                        this.ShowMainWindow();
                        EndHandle();
                    }
                });
            }
        }

        /// <summary>
        /// Releases the claim under the same lock used to take it. It is called from the early
        /// exits, from declined dialogs and from the login and charge close handlers.
        /// </summary>
        private void EndHandle()
        {
            lock (lockObject)
            {
                isHandling = false;
            }
        }

        private void OnCreateMainWindow(CreateMainWindow createMessage)
        {
            ShowMainWindow();
        }

        private void OnMainWindowClose(MainWindowClose closeMessage)
        {
            // Records the close time that RefreshPlugins compares against when the window is shown
            // again.
            this.mainWindowCloseTime = DateTime.Now;
            this.logger.Debug($"MainWindow Closed:{this.mainWindowCloseTime.ToLocalTime()}");
        }

        private void RefreshPlugins()
        {
            var time = DateTime.Now;
            // For example, a window closed 7 minutes ago gives 7 ≥ 5, so a new plugin list is
            // requested; one closed 3 minutes ago publishes nothing.
            var minutes = (time - this.mainWindowCloseTime).TotalMinutes;
            var count = 5;
            if (minutes >= count)
            {
                this.logger.Debug($"MainWindow activated:{time.ToLocalTime()}, closed:{this.mainWindowCloseTime.ToLongTimeString()}, over {count} minutes, get new plugins");
                this.messageBus.Publish(new GetNewPluginList());
            }
        }

        private void OnComponetInitializeError(ComponetInitializeError msg)
        {
            // The startup callbacks are detached before aborting, so no further progress reaches
            // the aborted controller; then the app shuts down.
            componetManger.OnProgress -= this.OnStatupProgress;
            componetManger.OnMessage -= this.OnStatupMessage;
            serviceProvider.GetService<IStartupController>().Abort($"组件初始化失败！\n组件名称：{msg.ComponentName}\n错误信息：{msg.Error.Message}", "");
            this.Dispatcher.Invoke(() => {
                this.Shutdown();
            });
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only logs the message and stack trace; exception objects that are not Exception
            // instances are ignored.
            if (e.ExceptionObject != null && e.ExceptionObject is Exception)
            {
                var exception = e.ExceptionObject as Exception;
                logger.Error(exception.Message);
                logger.Error(exception.StackTrace);
            }
        }

        private void OnComponetInitializeCompleted(ComponetInitializeCompleted obj)
        {
            // Startup reporting ends here; the ad tip is scheduled and the server port set only
            // after all components have finished.
            componetManger.OnProgress -= this.OnStatupProgress;
            componetManger.OnMessage -= this.OnStatupMessage;
            this.StartADTip();
            this.torsaviaHelper.SetServerPort();
        }
        // 创建 最外层窗口
        private void CreateMainWindow()
        {
            this.Dispatcher.Invoke(() => {
                var mainWindow = this.module.CreateWindow("main.xaml", "torsavia.main");
                this.MainWindow = mainWindow;
                // The Loaded hook brings the new window to the foreground once it has a native
                // handle.
                mainWindow.Loaded += this.OnMainWindowLoaded;
                var obsScreen = this.GetOBSWindowScreen();
                this.appHelper.SetWindowInScreenCenter(obsScreen, mainWindow);
                mainWindow.Show();
            });
        }

        private void OnMainWindowLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                ((Window)sender).Loaded -= this.OnMainWindowLoaded;
                // The handle exists only after the window has loaded, which is why this work runs
                // in Loaded and detaches itself first so it runs once per window.
                var wih = new WindowInteropHelper((Window)sender);
                IntPtr windowHandle = wih.Handle;
                IntPtr obsWindowHandle = this.torsaviaHelper.GetOBSWindowHandler();
                uint currentThreadId = Win32Helper.GetCurrentThreadId();
                uint obsThreadId = Win32Helper.GetWindowThreadProcessId(obsWindowHandle, (uint)IntPtr.Zero);
                // Attaching this thread's input to the host window's thread lets
                // SetForegroundWindow take focus from it. Setting topmost and then not-topmost
                // raises the window to the top without leaving it pinned; input is detached again
                // at the end.
                Win32Helper.AttachThreadInput(currentThreadId, obsThreadId, true);
                Win32Helper.ShowWindow(windowHandle, Win32Helper.SW_SHOWNORMAL);
                Win32Helper.SetWindowPos(windowHandle, new IntPtr(Win32Helper.HWND_TOPMOST), 0, 0, 0, 0, SetWindowPosFlags.NoSize | SetWindowPosFlags.NoMove);
                Win32Helper.SetWindowPos(windowHandle, new IntPtr(Win32Helper.HWND_NOTOPMOST), 0, 0, 0, 0, SetWindowPosFlags.NoSize | SetWindowPosFlags.NoMove);
                Win32Helper.SetForegroundWindow(windowHandle);
                Win32Helper.AttachThreadInput(currentThreadId, obsThreadId, false);
            }
            catch (Exception err)
            {
                Console.WriteLine("OnMainWindowLoaded Exception:" + err.Message);
            }
        }

        private UIElement CreateNotifyIcon()
        {
            // The tray element's view model is created by name from the factory and bound as its
            // DataContext.
            var element = this.module.CreateUIElement("notifyIcon.xaml");
            var factory = this.serviceProvider.GetService<IViewModelFactory>();
            element.DataContext = factory.Create("torsavia.notifyicon");
            return element;
        }

        private void CreateLoginWindow(string redirect = null)
        {
            // This check runs on the caller's thread, while the flag is set inside the dispatcher
            // call and reset only by OnLoginWindowClose.
            if (isLoginWindowOpened)
            {
                return;
            }
            this.Dispatcher.Invoke(() => {
                isLoginWindowOpened = true;
                var window = this.module.CreateWindow("login.xaml", "torsavia.login");
                // The redirect is passed on only when the window's view model implements
                // ILoginWindow; otherwise it is dropped.
                var viewmodel = window.DataContext as ILoginWindow;
                if (viewmodel != null)
                {
                    viewmodel.Redirect = redirect;
                }
                var obsScreen = this.GetOBSWindowScreen();
                this.appHelper.SetWindowInScreenCenter(obsScreen, window);
                window.Show();
            });
        }

        private void CreateChargeWindow(string pluginId, string functionId)
        {
            // Same guard as CreateLoginWindow; the flag is reset only when ChargeWindowClose
            // arrives.
            if (isChargeWindowOpened)
            {
                return;
            }
            this.Dispatcher.Invoke(() => {
                isChargeWindowOpened = true;
                var window = this.module.CreateWindow("charge.xaml", "torsavia.charge");
                var viewmodel = window.DataContext as IChargeWindow;
                if (viewmodel != null)
                {
                    viewmodel.PluginId = pluginId;
                    viewmodel.FunctionId = functionId;
                }
                var obsScreen = this.GetOBSWindowScreen();
                this.appHelper.SetWindowInScreenCenter(obsScreen, window);
                window.Show();
            });
        }

        private void CreateRenewTipWindow(string pluginId, string icon, string content)
        {
            this.Dispatcher.Invoke(() => {
                var window = this.module.CreateWindow("renewTip.xaml", "torsavia.renew");
                var viewmodel = window.DataContext as IRenewTip;
                if (viewmodel != null)
                {
                    viewmodel.Icon = icon;
                    viewmodel.Content = content;
                    // The renew button opens a charge window for this plugin, subject to the
                    // isChargeWindowOpened guard.
                    viewmodel.OnRenew += (o, e) => {
                        this.CreateChargeWindow(pluginId, "123");
                    };
                }
                // Places the tip at the bottom-right of the host screen's working area. The bounds
                // are divided by the scale value; for example, a right edge of 3840 at scale 2
                // gives 1920, from which the window width and one more unit are subtracted.
                var num = this.appHelper.GetScreenScale();
                var obsScreen = this.GetOBSWindowScreen();
                window.Top = (obsScreen.WorkingArea.Bottom / num) - window.Height - 1;
                window.Left = (obsScreen.WorkingArea.Right / num) - window.Width - 1;
                window.Show();
            });
        }

        private void StartRenewTip()
        {
            Task.Run(() => {
                // Login and the plugin list are checked before the one-minute wait; the list is
                // read again after the sleep.
                if (!userInfo.IsLogin || shopService.PluginList == null)
                {
                    return;
                }
                Thread.Sleep(60000);
                var cpList = new List<IPluginBrief>();
                // Sorting by LeftSeconds ascending makes the first match the online, charged
                // plugin closest to expiry whose remaining time is below the limit.
                foreach (var p in shopService.PluginList.OrderBy(x => x.LeftSeconds))
                {
                    if (p.IsOnline && p.IsCharge && p.LeftSeconds > 0 && p.LeftSeconds < 259200) // 剩余时间小于 3 天
                    {
                        cpList.Add(p);
                    }
                }
                var isFirst = true;

                var key = "pluginRenew";
                // Today's date string is what gets stored under pluginRenew, and a stored value
                // equal to it suppresses the tip for the rest of the day.
                var now = DateTime.Now.ToString("yyyy-MM-dd");
                var noticeInfo = new Dictionary<string, string>();
                var noticeText = appHelper.LoadFile(appConfig.NoticeConfigPath);
                if (!string.IsNullOrEmpty(noticeText))
                {
                    // Malformed file content makes JObject.Parse throw, which ends this background
                    // task without a tip.
                    var noticeObj = JObject.Parse(noticeText);
                    foreach (var kv in noticeObj.Properties())
                    {
                        var k = kv.Name;
                        var v = kv.Value.ToString();
                        noticeInfo.Add(k, v);
                    }
                    if (noticeInfo.ContainsKey(key))
                    {
                        var val = noticeInfo[key];
                        if (val.Equals(now))
                        {
                            isFirst = false;
                        }
                    }
                }
                var plugin = cpList.FirstOrDefault();
                // Only the first candidate is considered; if it is obs-subtitles, no other plugin
                // is tried.
                if (plugin != null && plugin.Id != "obs-subtitles" && isFirst)
                {
                    if (noticeInfo.ContainsKey(key))
                    {
                        noticeInfo[key] = now;
                    }
                    else
                    {
                        noticeInfo.Add(key, now);
                    }
                    // The date is saved before the window is shown, so the tip counts as shown for
                    // today even if window creation fails.
                    var config = JsonConvert.SerializeObject(noticeInfo);
                    appHelper.SaveFile(config, appConfig.NoticeConfigPath);
                    var lessTimeText = "";
                    // Builds the text from the non-zero parts only. For example, 90061 seconds
                    // gives 1 day, 1 hour and 1 minute; seconds are dropped, and a value under a
                    // minute gives empty text.
                    var time = TimeSpan.FromSeconds(plugin.LeftSeconds);
                    if (time.Days != 0)
                        lessTimeText += $"{time.Days}天";
                    if (time.Hours != 0)
                        lessTimeText += $"{time.Hours}小时";
                    if (time.Minutes != 0)
                        lessTimeText += $"{time.Minutes}分钟";
                    var content = $"您的 {plugin.Name} 使用时长还剩 {lessTimeText}，是否需要立即续费？";
                    this.CreateRenewTipWindow(plugin.Id, plugin.Icon, content);
                }
            });
        }

        private void StartADTip()
        {
            Task.Run(() => {
                // Waits 30 seconds after components are ready before reading the notice list.
                Thread.Sleep(30000);
                if (this.shopService.NoticeList == null)
                {
                    return;
                }
                // Only the first online notice with Type 0 is ever shown.
                var item = this.shopService.NoticeList.FirstOrDefault(x => x.Type == 0 && x.IsOnline);
                if (item == null)
                {
                    return;
                }
                var isFirst = true;

                
                var noticeInfo = new Dictionary<string, string>();
                var noticeText = this.appHelper.LoadFile(this.appConfig.NoticeConfigPath);
                if (!string.IsNullOrEmpty(noticeText))
                {
                    var noticeObj = JObject.Parse(noticeText);
                    foreach (var kv in noticeObj.Properties())
                    {
                        var k = kv.Name;
                        var v = kv.Value.ToString();
                        noticeInfo.Add(k, v);
                    }
                    // Each notice id maps to the Update value last shown, so the popup appears
                    // again only after Update changes.
                    if (noticeInfo.ContainsKey(item.Id))
                    {
                        var version = noticeInfo[item.Id];
                        if (version.Equals(item.Update))
                        {
                            isFirst = false;
                        }
                    }
                }
                if (isFirst)
                {
                    if(noticeInfo.ContainsKey(item.Id))
                    {
                        noticeInfo[item.Id] = item.Update;
                    } else
                    {
                        noticeInfo.Add(item.Id, item.Update);
                    }
                    var config = JsonConvert.SerializeObject(noticeInfo);
                    this.appHelper.SaveFile(config, this.appConfig.NoticeConfigPath);
                    // The window is created through the dispatcher because this code runs on a
                    // background task.
                    this.Dispatcher.Invoke(() => {
                        var window = this.module.CreateWindow("adPopup.xaml", "torsavia.ad");
                        var viewmodel = window.DataContext as IADPopup;
                        if (viewmodel != null)
                        {
                            viewmodel.Name = item.Name;
                            viewmodel.ImageUrl = item.ImageUrl;
                            viewmodel.Action = item.Action;
                            viewmodel.Option = item.Option;
                        }
                        var obsScreen = this.GetOBSWindowScreen();
                        this.appHelper.SetWindowInScreenCenter(obsScreen, window);
                        window.Show();
                    });
                }
            });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            var processes = Process.GetProcesses();
            var exeNames = new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"torsavia\app\daemon\daemon.exe")
            }.Select(p => p.ToLower());
            var waitForKillOutsideProcesses = new List<Process>();
            foreach (var current in processes)
            {
                // Reading MainModule throws for processes that cannot be inspected; those are
                // skipped.
                try
                {
                    var exeName = current.MainModule.FileName.ToLower();
                    if (exeNames.Contains(exeName))
                        waitForKillOutsideProcesses.Add(current);
                }
                catch
                {
                }
            }
            // Every process whose main module path matches the daemon path is killed, after the
            // base exit handling has run.
            waitForKillOutsideProcesses.ForEach((Process p) => {
                p.Kill();
            });
        }

        private void AddResourceDictionary()
        {
            // Clears the merged dictionaries, then merges every dictionary from every registered
            // provider in order; in WPF a later merged dictionary wins when keys collide.
            System.Windows.Application.Current.Resources.MergedDictionaries.Clear();
            var reader = new System.Windows.Markup.XamlReader();
            foreach (ResourceDictionary current in (from p in this.serviceProvider.GetServices<IResourceDictionaryProvider>()
                                                    from r in p.Resources
                                                    select r).ToList())
            {
                base.Resources.MergedDictionaries.Add(current);
            }
        }

        private Screen GetOBSWindowScreen()
        {
            try
            {
                // Falls back to the first screen if getting the host handle or its screen throws.
                return Screen.FromHandle(this.torsaviaHelper.GetOBSWindowHandler());
            } 
            catch
            {
                return Screen.AllScreens.FirstOrDefault();
            }
        }
    }
}
