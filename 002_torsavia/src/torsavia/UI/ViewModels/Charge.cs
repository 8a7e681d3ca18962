/*
 * Drives a purchase window that lists goods for one plugin function, previews the resulting expiry
 * or remaining time, and runs a pay flow. Setting FunctionId after PluginId fetches charge info on
 * a pool thread, then picks the function and filters goods on the UI thread. Changing
 * SelectedFunction or CurrentGoods recomputes the goods list and ExpireDate text. Paying creates
 * an order, starts one background poll of its status every two seconds and opens a modal pay
 * window. Status 1 announces the change, shows a success dialog and closes everything. OwnerWindow
 * must be set so that closing the window stops the poll.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Threading;
using torsavia.Abstract;
using torsavia.Common;

namespace torsavia.UI.ViewModels
{
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), "torsavia.charge")]
    public class Charge : ViewModel, IChargeWindow
    {

        private readonly ILogger logger;
        private readonly ICalabashModule module;
        private readonly IShopService shopService;
        private readonly IUserConfig userInfo;
        private readonly ITorsaViaHelper torsaviaHelper;
        private readonly IMessageBoxHelper messageBoxHelper;
        private readonly IMessageBus messageBus;
        private readonly INetworkConfiguration networkConfig;
        private readonly IUserConfig userConfig;

        /// <summary>
        /// Chosen from chargeInfo.FunctionList. UpdateGoodsList reads its Id, so goods are filtered
        /// only after it is set.
        /// </summary>
        private IFunctionDetail selectedFunction;
        private IGoodsDetail currentGoods;
        private IChargeInfo chargeInfo;
        /// <summary>
        /// Holds the single status poll. While it is non-null StartMonitor starts no second one,
        /// and the owner window's Closing handler resets it.
        /// </summary>
        private Task monitor;
        private bool debug_model;
        private Dictionary<string,string> orderCache = new Dictionary<string, string>();

        ObservableCollection<IGoodsDetail> goodsList = new ObservableCollection<IGoodsDetail>();
        private string pluginId = "";
        private string functionId = "";
        //当前订单号
        private string orderId = "";

        /// <summary>
        /// Loop condition of the status poll. The owner window's Closing handler sets it false and
        /// nothing sets it back, so the poll ends after its current request and sleep.
        /// </summary>
        private bool isAlive = true;
        private Window window;
        //支付窗口
        private Window payWindow;
        //true:支付宝支付 false：微信支付
        private bool isAliPay = true;

        public Charge(ILoggerProvider loggerProvider, ICalabashModule module, IShopService shopService, IUserConfig userInfo, ITorsaViaHelper torsaviaHelper, IMessageBoxHelper messageBoxHelper, IMessageBus messageBus, INetworkConfiguration networkConfig,IUserConfig userConfig, IAppCommandLineArgs args)
        {
            logger = loggerProvider.GetLogger(GetType().Name);

            this.module = module;
            this.shopService = shopService;
            this.userInfo = userInfo;
            this.torsaviaHelper = torsaviaHelper;
            this.messageBoxHelper = messageBoxHelper;
            this.messageBus = messageBus;
            this.networkConfig = networkConfig;
            this.userConfig = userConfig;

            // A missing or unparsable value leaves debug_model false; when true, the pay URL gets
            // &debug=true.
            if(args.TryGetValue("--debug", out string debug))
            {
                bool.TryParse(debug, out debug_model);
            }
            TitleBarDrag = new CalabashCommand(OnTitleBarDrag);
            CloseClick = new CalabashCommand(OnCloseClick);
            ChoosePayType = new CalabashCommand(OnChoosePayType);
            PayButtonClick = new CalabashCommand(OnPayButtonClick);
        }

        /// <summary>
        /// Does nothing until PluginId is set, so PluginId must be assigned before FunctionId. A
        /// null result or one with no goods is logged and reported to the user, and any earlier
        /// chargeInfo is left in place.
        /// </summary>
        void TryGetGoods()
        {
            if (string.IsNullOrEmpty(pluginId))
            {
                return;
            }
            Task.Run(() =>
            {
                var result = shopService.RequestChargeInfo(pluginId);
                if (result == null || result.GoodsList.Count() == 0)
                {
                    logger.Error("Charge Info Get Error With PluginId:" + pluginId);
                    ShowMessage("服务器未返回商品信息，请稍后重试！");
                    return;
                }
                chargeInfo = result;
                // Function choice, collection changes and notifications run on the dispatcher. If
                // no function matches functionId the last one in the list is taken, and an empty
                // list leaves it null.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    selectedFunction = chargeInfo.FunctionList.FirstOrDefault(x => x.Id == functionId);
                    if (selectedFunction == null)
                    {
                        selectedFunction = chargeInfo.FunctionList.LastOrDefault();
                    }
                    UpdateGoodsList();
                    TriggerPropertyChanged("PluginName");
                    TriggerPropertyChanged("PluginType");
                    TriggerPropertyChanged("Functions");
                    TriggerPropertyChanged("SelectedFunction");
                });
            });

        }
        /// <summary>
        /// Keeps only online goods whose Functions include the selected function's Id. The first of
        /// them becomes current, or null when none match, and then the expiry text is refreshed.
        /// </summary>
        void UpdateGoodsList()
        {
            goodsList.Clear();
            foreach (var goods in chargeInfo.GoodsList)
            {
                if (!goods.IsOnline)
                {
                    continue;
                }
                if (goods.Functions.Contains(selectedFunction.Id))
                {
                    goodsList.Add(goods);
                }
            }
            currentGoods = goodsList.FirstOrDefault();
            UpdateExpireInfo();
            TriggerPropertyChanged("GoodsList");
            TriggerPropertyChanged("CurrentGoods");
        }
        /// <summary>
        /// With no goods selected the price is cleared, but the old ExpireDate text stays on screen.
        /// </summary>
        void UpdateExpireInfo()
        {
            if (currentGoods == null)
            {
                TriggerPropertyChanged("Price");
                return;
            }
            List<string> expireList = new List<string>();
            // For plugin type "6" each function shows remaining wallet time, and the current
            // goods' Wallet is added only to the functions it covers, so the text previews totals
            // after purchase. Other types shift each covered function's ExpireDate by the goods'
            // Days in the same way: goods with Days 30 move a covered expiry 30 days later, while
            // uncovered functions keep their date.
            if (chargeInfo.PluginType == "6")
            {
                foreach (var function in chargeInfo.FunctionList)
                {
                    var wallet = function.WalletLeft;
                    if (currentGoods.Functions.Contains(function.Id))
                    {
                        wallet = function.WalletLeft + currentGoods.Wallet;
                    }
                    if (string.IsNullOrEmpty(function.Name))
                    {
                        expireList.Add(GetWalletDuration(wallet));
                    }
                    else
                    {
                        expireList.Add($"{function.Name}：{GetWalletDuration(wallet)}");
                    }

                }
            }
            else
            {
                foreach (var function in chargeInfo.FunctionList)
                {
                    var expireDate = function.ExpireDate;
                    if (currentGoods.Functions.Contains(function.Id))
                    {
                        expireDate = function.ExpireDate.AddDays(currentGoods.Days);
                    }
                    if (string.IsNullOrEmpty(function.Name))
                    {
                        expireList.Add($"{expireDate.ToString("yyyy-MM-dd")}");
                    }
                    else
                    {
                        expireList.Add($"{function.Name}：{expireDate.ToString("yyyy-MM-dd")}");
                    }
                }
            }
            // One entry per function in FunctionList order, separated by two spaces, a bar and two
            // spaces.
            ExpireDate = string.Join("  |  ", expireList);
            TriggerPropertyChanged("ExpireDate");
            TriggerPropertyChanged("Price");
        }
        /// <summary>
        /// Treats wallet as seconds and shows whole hours, with days folded into hours, plus
        /// minutes, dropping leftover seconds. Example: 90061 is 1 day 1 h 1 min 1 s, so tempHour
        /// is 25 and the result is 25小时1分钟. 3600 gives 1小时 alone, and a nonzero value under 60
        /// gives an empty string.
        /// </summary>
        string GetWalletDuration(long wallet)
        {
            if (wallet == 0)
            {
                return "0分钟";
            }
            string result = "";
            TimeSpan time = TimeSpan.FromSeconds(wallet);
            var tempHour = time.Days * 24 + time.Hours;
            if (tempHour != 0)
            {
                result += $"{tempHour}小时";
            }
            if (time.Minutes != 0)
            {
                result += $"{ time.Minutes}分钟";
            }
            return result;
        }


        void OnTitleBarDrag(object obj)
        {
            try
            {
                window?.DragMove();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Publishes ChargeWindowClose on a pool thread without waiting, then closes the pay window
        /// before the main window on the UI thread. The success path calls this from the
        /// dispatcher, where Invoke runs the delegate directly.
        /// </summary>
        void OnCloseClick(object obj)
        {
            Task.Run(() =>
            {
                messageBus.Publish(new ChargeWindowClose());
            });
            orderCache.Clear();
            Application.Current.Dispatcher.Invoke(() =>
            {
                payWindow?.Close();
                window?.Close();
            });
        }
        /// <summary>
        /// The command parameter picks the method, "AliPay" or "WeChat". Any other or empty string
        /// changes nothing, and IsAliPay is raised only when the value actually flips.
        /// </summary>
        void OnChoosePayType(object obj)
        {
            var str = obj as string;
            if (string.IsNullOrEmpty(str))
            {
                return;
            }
            if (str == "AliPay" && !isAliPay)
            {
                isAliPay = true;
                TriggerPropertyChanged("IsAliPay");
            }
            if (str == "WeChat" && isAliPay)
            {
                isAliPay = false;
                TriggerPropertyChanged("IsAliPay");
            }
        }
        void OnPayButtonClick(object obj)
        {
            if (currentGoods == null)
            {
                ShowMessage("未选择商品！");
                return;
            }
            // Called synchronously. A null or empty id stops here, before any poll starts.
            orderId = shopService.CreateOrder(currentGoods.Id);

            if (string.IsNullOrEmpty(orderId))
            {
                ShowMessage("服务器未返回订单信息，请稍后重试！");
                return;
            }
            // The poll starts first because ShowDialog below blocks this call until the pay window
            // closes. A poll that is already running keeps going and reads the newest orderId on
            // each pass.
            StartMonitor();
            var url = isAliPay ? networkConfig.AliPay : networkConfig.WeChatPay;
            // Example: with order id 42 and AliPay chosen the URL is the AliPay address plus
            // ?id=42, with &debug=true appended in debug mode.
            url = $"{url}?id={orderId}";
            if (debug_model)
            {
                url = $"{url}&debug=true";
            }
            Application.Current.Dispatcher.Invoke(() =>
           {
               payWindow = UIHelper.CreateWindow(module, "pay.xaml", "torsavia.pay");
               // The URL and pay type reach the new window only if its view model implements
               // IPayWindow.
               if (payWindow.DataContext is IPayWindow payWindowModel)
               {
                   payWindowModel.OrderUrl = url;
                   payWindowModel.IsAliPay = isAliPay;
               }

               payWindow.Owner = window;
               payWindow.ShowDialog();
           });
        }
        void StartMonitor()
        {
            if (monitor != null)
            {
                return;
            }
            // Runs until isAlive turns false or the order reports status 1. On success the
            // authority change and OrderPaySuccess, carrying the selected function's Id, are
            // published from the poll thread. The success dialog then opens modally on the UI
            // thread, and both windows close after it.
            monitor = Task.Run(() =>
            {
                while (this.isAlive)
                {
                    if (shopService.RequestOrderStatus(orderId) == 1)
                    {
                        //通知其他组件用户组件信息已更改
                        torsaviaHelper.PublishUserAuthorityChanged();
                        messageBus.Publish(new OrderPaySuccess(pluginId, selectedFunction.Id));
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var window = UIHelper.CreateWindow(module, "success.xaml", "torsavia.success");
                            window.Owner = this.window;
                            window.ShowDialog();
                            OnCloseClick(null);
                        });
                        break;
                    }
                    Thread.Sleep(2000);
                }
            });
        }

        /// <summary>
        /// Marshalled to the dispatcher so it can be called from the pool thread in TryGetGoods as
        /// well as from commands; the charge window owns the message box.
        /// </summary>
        void ShowMessage(string content)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                messageBoxHelper.ShowMessage(window, content, "提示", null);
            });
        }
        /// <summary>
        /// Setter only. Each assignment subscribes to Closing, and that handler is what ends the
        /// status poll.
        /// </summary>
        public Window OwnerWindow
        {
            set
            {
                window = value;
                window.Closing += (o, e) =>
                  {
                      monitor = null;
                      isAlive = false;
                  };
            }
        }

        [Obfuscation(Exclude = true)]
        public ICommand TitleBarDrag { get; }
        [Obfuscation(Exclude = true)]
        public ICommand CloseClick { get; }
        [Obfuscation(Exclude = true)]
        public ICommand ChoosePayType { get; }
        [Obfuscation(Exclude = true)]
        public ICommand PayButtonClick { get; }
        [Obfuscation(Exclude = true)]
        public string PluginId
        {
            get => pluginId;
            set
            {
                pluginId = value;
            }
        }
        [Obfuscation(Exclude = true)]
        public string FunctionId
        {
            get => functionId;
            // Assigning FunctionId starts the fetch, whereas PluginId only stores its value.
            set
            {
                functionId = value;
                TryGetGoods();
            }
        }
        [Obfuscation(Exclude = true)]
        public bool IsAliPay => isAliPay;

        [Obfuscation(Exclude = true)]
        public IEnumerable<IGoodsDetail> GoodsList => goodsList;
        [Obfuscation(Exclude = true)]
        public IGoodsDetail CurrentGoods
        {
            get => currentGoods;
            // Does not raise CurrentGoods itself; it refreshes ExpireDate and Price through
            // UpdateExpireInfo.
            set
            {
                currentGoods = value;
                UpdateExpireInfo();
            }
        }
        [Obfuscation(Exclude = true)]
        public string PhoneNumber => userInfo.NickName;
        [Obfuscation(Exclude = true)]
        public string PluginName => chargeInfo?.PluginName;
        [Obfuscation(Exclude = true)]
        public string ExpireDate { get; private set; }
        [Obfuscation(Exclude = true)]
        public string Price => currentGoods?.PayablePrice;
        /// <summary>
        /// Reads "0" until charge info has loaded.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public string PluginType => chargeInfo == null ? "0" : chargeInfo.PluginType;
        [Obfuscation(Exclude = true)]
        public IEnumerable<IFunctionDetail> Functions => chargeInfo?.FunctionList;
        [Obfuscation(Exclude = true)]
        public IFunctionDetail SelectedFunction
        {
            get => selectedFunction;
            // Rebuilding the goods list also resets CurrentGoods to the first matching goods.
            set
            {
                selectedFunction = value;
                UpdateGoodsList();
                TriggerPropertyChanged("SelectedFunction");
            }
        }
    }
}
