/*
 * View model of the store window. Network calls run in Task.Run workers, and their results are
 * applied through the dispatcher, which raises property changes on the UI thread. onlinePlugins
 * holds every online plugin, and pluginList is that list filtered by currentCategory. pluginDetail
 * is set when a plugin is chosen and cleared when a category is chosen. Login, charge and close
 * requests leave this class as messages published from workers. The two bus subscriptions made in
 * the constructor last until the window really closes.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using torsavia.Abstract;
using torsavia.Common;

namespace torsavia.UI.ViewModels
{
    /// <summary>
    /// The store window: categories, the plugin list, a plugin's detail, buy, install and log in or
    /// out. Closing hides the window so App can show the same one again.
    /// </summary>
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), "torsavia.main")]
    public class Main : ViewModel, IMainWindow
    {
        private readonly ILogger logger;
        private readonly IMessageBus messageBus;
        private readonly IShopService shopService;
        private readonly IPluginInstallService pluginInstallService;
        private readonly ILoginService loginService;
        private readonly IUserConfig userInfo;
        private readonly IMessageBoxHelper messageBoxHelper;

        /// <summary>
        /// Null until OwnerWindow is set, hence the null-conditional calls.
        /// </summary>
        private Window window;
        /// <summary>
        /// Holds only the categories that are online.
        /// </summary>
        private IEnumerable<IPluginCategory> categoryList;
        //全部上线的插件
        private IEnumerable<IPluginBrief> onlinePlugins = new List<IPluginBrief>();
        //当前分类下的插件
        private IEnumerable<IPluginBrief> pluginList;
        private IPluginDetail pluginDetail;
        //当前分类id，空表示全部
        private string currentCategory = "";

        public Main(ILoggerProvider loggerProvider, IMessageBus messageBus, IShopService shopService, IPluginInstallService pluginInstallService, ILoginService loginService, IUserConfig userInfo, IMessageBoxHelper messageBoxHelper)
        {
            logger = loggerProvider.GetLogger(GetType().Name);
            this.messageBus = messageBus;
            this.shopService = shopService;
            this.pluginInstallService = pluginInstallService;
            this.loginService = loginService;
            this.userInfo = userInfo;
            this.messageBoxHelper = messageBoxHelper;

            TitleBarDrag = new CalabashCommand(OnTitleBarDrag);
            CloseClick = new CalabashCommand(OnCloseClick);
            ChangeLogin = new CalabashCommand(OnChangeLogin);
            ChooseCategory = new CalabashCommand(OnChooseCategory);
            ChoosePlugin = new CalabashCommand(OnChoosePlugin);
            BuyPlugin = new CalabashCommand(OnBuyPlugin);
            InstallPlugin = new CalabashCommand(OnInstallPlugin);

            // Both subscriptions are removed when the window really closes (see OwnerWindow);
            // a hidden window keeps them, because App shows the same window again.
            messageBus.Subscre<ShowPluginDetail2>(OnShowPluginDetail2, 9999);
            messageBus.Subscre<GetNewPluginList>(OnGetNewPluginList, 9999);

            // The first load reuses the shop's cached plugin list when there is one.
            LoadLists(false);
        }

        private void OnShowPluginDetail2(ShowPluginDetail2 message)
        {
            ShowPluginDetail(message.PluginId);
        }

        private void OnGetNewPluginList(GetNewPluginList message)
        {
            LoadLists(true);
        }

        /// <summary>
        /// Categories are always requested; plugins come from the shop's cached list unless a
        /// refresh is asked for or nothing is cached yet. A failed request keeps what is shown.
        /// </summary>
        private void LoadLists(bool refresh)
        {
            Task.Run(() =>
            {
                try
                {
                    var categories = shopService.RequestCategoryList();
                    // With nothing cached, as on a first open, the list is requested; a
                    // GetNewPluginList message always forces a request.
                    var plugins = refresh || shopService.PluginList == null ? shopService.RequestPluginList() : shopService.PluginList;
                    // Invoke makes the worker wait until the UI thread has applied the results, so
                    // the failure message below follows any partial update.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (categories != null)
                        {
                            // ToList materialises the filter once, so bindings do not re-run it.
                            categoryList = categories.Where(x => x.IsOnline).ToList();
                            TriggerPropertyChanged(nameof(CategoryList));
                        }
                        if (plugins != null)
                        {
                            onlinePlugins = plugins.Where(x => x.IsOnline).ToList();
                            UpdatePluginList();
                        }
                    });
                    // If either request failed, one message is shown, while the part that
                    // succeeded stays applied.
                    if (categories == null || plugins == null)
                    {
                        ShowMessage("插件列表获取失败，请检查网络连接！");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("LoadLists Exception：" + ex.Message);
                }
            });
        }

        /// <summary>
        /// Runs on the UI thread; an empty category shows every online plugin.
        /// </summary>
        private void UpdatePluginList()
        {
            if (string.IsNullOrEmpty(currentCategory))
            {
                pluginList = onlinePlugins;
            }
            else
            {
                // Categories holds category ids, so a plugin in two categories appears under both.
                pluginList = onlinePlugins.Where(x => x.Categories.Contains(currentCategory)).ToList();
            }
            TriggerPropertyChanged(nameof(PluginList));
        }

        /// <summary>
        /// The licence fields come from the plugin's brief; ExpireInfo is set last because its
        /// setter works out State from LeftSeconds and IsPay.
        /// </summary>
        private void ShowPluginDetail(string pluginId)
        {
            Task.Run(() =>
            {
                try
                {
                    var detail = shopService.RequestPluginDetail(pluginId);
                    if (detail == null)
                    {
                        ShowMessage("插件详情获取失败，请检查网络连接！");
                        return;
                    }
                    // The versions come from the local install configuration and replace what the
                    // server sent.
                    detail.Version = pluginInstallService.GetPluginConfigVersion(pluginId, out string betaVersion);
                    detail.BetaVersion = betaVersion;
                    // The brief comes from the shop's cached list; with no list or no match, the
                    // licence fields stay as the detail request returned them.
                    var brief = FindPlugin(pluginId);
                    if (brief != null)
                    {
                        detail.IsCharge = brief.IsCharge;
                        detail.IsPay = brief.IsPay;
                        detail.ShowChargeButton = brief.ShowChargeButton;
                        detail.LeftSeconds = brief.LeftSeconds;
                        detail.ExpireInfo = brief.ExpireInfo;
                    }
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Assigned on the UI thread, together with its change notification.
                        pluginDetail = detail;
                        TriggerPropertyChanged(nameof(PluginDetail));
                    });
                }
                catch (Exception ex)
                {
                    logger.Error("ShowPluginDetail Exception：" + ex.Message);
                }
            });
        }

        private IPluginBrief FindPlugin(string pluginId)
        {
            // Returns null when nothing is cached or the id is absent.
            return shopService.PluginList?.FirstOrDefault(x => x.Id == pluginId);
        }

        void OnTitleBarDrag(object obj)
        {
            try
            {
                // DragMove throws when the left mouse button is not down, and the empty catch
                // absorbs that.
                window?.DragMove();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only hides the window; App shows this same MainWindow again and measures the hidden time
        /// from MainWindowClose.
        /// </summary>
        void OnCloseClick(object obj)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                window?.Hide();
            });
            // Published from a worker, so the command returns without waiting for subscribers.
            Task.Run(() =>
            {
                messageBus.Publish(new MainWindowClose());
            });
        }

        /// <summary>
        /// 参数为分类id，空表示全部；选择分类时回到插件列表
        /// </summary>
        void OnChooseCategory(object obj)
        {
            // A parameter that is not a string selects all plugins.
            currentCategory = obj as string ?? "";
            // Clearing the detail takes the view back to the list.
            pluginDetail = null;
            TriggerPropertyChanged(nameof(PluginDetail));
            UpdatePluginList();
        }

        /// <summary>
        /// 参数为插件id
        /// </summary>
        void OnChoosePlugin(object obj)
        {
            var pluginId = obj as string;
            if (string.IsNullOrEmpty(pluginId))
            {
                return;
            }
            ShowPluginDetail(pluginId);
        }

        /// <summary>
        /// 参数为插件id。The charge window opens on the plugin's first function (lowest SortNumber);
        /// with none, Charge falls back to its own choice.
        /// </summary>
        void OnBuyPlugin(object obj)
        {
            var pluginId = obj as string;
            if (string.IsNullOrEmpty(pluginId))
            {
                return;
            }
            // A guest gets the login window instead of the charge window.
            if (!userInfo.IsLogin)
            {
                Task.Run(() =>
                {
                    messageBus.Publish(new CreateLoginWindow());
                });
                return;
            }
            // With no cached brief or no functions, the function id is empty.
            var functionId = FindPlugin(pluginId)?.Functions.FirstOrDefault()?.Id ?? "";
            Task.Run(() =>
            {
                messageBus.Publish(new CreateChargeWindow(pluginId, functionId));
            });
        }

        /// <summary>
        /// 参数为插件id。Installs the stable version on a worker, then loads each module the install
        /// returns.
        /// </summary>
        void OnInstallPlugin(object obj)
        {
            var pluginId = obj as string;
            if (string.IsNullOrEmpty(pluginId))
            {
                return;
            }
            var brief = FindPlugin(pluginId);
            // Read before the worker starts, from the cached brief; false when the plugin is not
            // cached.
            var isNeedDanmuServer = brief != null && brief.IsNeedDanmuServer;
            Task.Run(() =>
            {
                try
                {
                    logger.Debug("Start install plugin:" + pluginId);
                    // errors carries the text for the user; only the keys of modules are used
                    // below.
                    if (!pluginInstallService.InstallPlugin(pluginId, isNeedDanmuServer, false, out string errors, out IReadOnlyDictionary<string, IEnumerable<string>> modules))
                    {
                        ShowMessage(errors);
                        return;
                    }
                    // Modules load in dictionary order, and the first failure stops the loop,
                    // leaving the earlier modules loaded.
                    foreach (var moduleName in modules.Keys)
                    {
                        if (!pluginInstallService.LoadPluginModule(pluginId, moduleName, out errors))
                        {
                            ShowMessage(errors);
                            return;
                        }
                    }
                    logger.Debug("Install plugin success:" + pluginId);
                }
                catch (Exception ex)
                {
                    logger.Error("InstallPlugin Exception：" + ex.Message);
                }
            });
        }

        void OnChangeLogin(object obj)
        {
            if (!userInfo.IsLogin)
            {
                Task.Run(() =>
                {
                    messageBus.Publish(new CreateLoginWindow());
                });
                return;
            }
            var result = messageBoxHelper.ShowQuestion(window, "确定要退出登录吗？", "提示", null);
            // Only OK logs out; any other answer leaves the user logged in.
            if (result == MessageBoxResult.OK)
            {
                Task.Run(() =>
                {
                    // UserLogout runs on a worker and publishes UserLogoutSuccess.
                    loginService.UserLogout();
                });
            }
        }

        /// <summary>
        /// Workers call this, so the message box is shown on the UI thread, owned by the store
        /// window.
        /// </summary>
        void ShowMessage(string content)
        {
            // Invoke keeps the worker waiting until the UI thread has run this call.
            Application.Current.Dispatcher.Invoke(() =>
            {
                messageBoxHelper.ShowMessage(window, content, "提示", null);
            });
        }

        /// <summary>
        /// A real close (not the close button, which hides) drops the subscriptions and also counts
        /// as MainWindowClose for App.
        /// </summary>
        public Window OwnerWindow
        {
            set
            {
                window = value;
                // Closing fires only on a real close; the Hide used by the close button does not
                // raise it.
                window.Closing += (o, e) =>
                {
                    // The same method groups are passed that the constructor subscribed.
                    messageBus.Desubscre<ShowPluginDetail2>(OnShowPluginDetail2);
                    messageBus.Desubscre<GetNewPluginList>(OnGetNewPluginList);
                    Task.Run(() =>
                    {
                        messageBus.Publish(new MainWindowClose());
                    });
                };
            }
        }

        [Obfuscation(Exclude = true)]
        public ICommand TitleBarDrag { get; }
        [Obfuscation(Exclude = true)]
        public ICommand CloseClick { get; }
        [Obfuscation(Exclude = true)]
        public ICommand ChangeLogin { get; }
        [Obfuscation(Exclude = true)]
        public ICommand ChooseCategory { get; }
        [Obfuscation(Exclude = true)]
        public ICommand ChoosePlugin { get; }
        [Obfuscation(Exclude = true)]
        public ICommand BuyPlugin { get; }
        [Obfuscation(Exclude = true)]
        public ICommand InstallPlugin { get; }
        [Obfuscation(Exclude = true)]
        public IEnumerable<IPluginCategory> CategoryList => categoryList;
        [Obfuscation(Exclude = true)]
        public IEnumerable<IPluginBrief> PluginList => pluginList;
        [Obfuscation(Exclude = true)]
        public IPluginDetail PluginDetail => pluginDetail;
    }
}
