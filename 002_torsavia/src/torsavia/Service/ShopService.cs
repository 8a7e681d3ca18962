/*
 * Client for the plugin shop's HTTP API. Each request method appends an endpoint path from
 * INetworkConfiguration to the shop host and fetches text synchronously through the private
 * HttpGetAsync/HttpPostAsync helpers. Empty text, or text containing "Exception" or "StatusCode",
 * counts as failure. Other text is deserialized into a ResponseResult wrapper, whose Success flag
 * and Errors list decide between logging and mapping Data into the public model types. The
 * constructor starts background loads of the plugin list and notices, so PluginList and NoticeList
 * stay null until those tasks finish and whenever they fail. Failures are logged and become null,
 * false or 0, except in RequestQRCode and RequestAppConfig, which have no catch.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using Calabash.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using torsavia.Abstract;
using torsavia.Common;

namespace torsavia.Service
{
    [Inject(LifetimeType.Singleton)]
    public class ShopService : IShopService
    {
        #region 变量

        private readonly ILogger logger;
        private readonly IAppHelper appHelper;
        private readonly INetworkConfiguration networkConfig;
        private readonly IChannelStorage channelStorage;
        private readonly INetworkService networkService;
        private readonly ICDNService cdnService;

        /// <summary>
        /// Base address prepended to every endpoint path. It is read once in the constructor, so
        /// later changes to networkConfig.ShopHost are not seen by this instance.
        /// </summary>
        private string shopHost;                                            // 插件商店域名
        /// <summary>
        /// Channel name sent with every order; it holds an empty string when storage has no value.
        /// </summary>
        private string channel;                             // 渠道商

        #endregion

        #region 构造函数

        /// <summary> 构造函数 </summary>
        public ShopService(ILoggerProvider loggerProvider, IAppHelper appHelper,
            INetworkConfiguration networkConfig,IChannelStorage channelStorage, 
            INetworkService networkService, ICDNService cdnService)
        {
            logger = loggerProvider.GetLogger(this.GetType().Name);
            this.appHelper = appHelper;
            this.networkConfig = networkConfig;
            this.channelStorage = channelStorage;
            this.networkService = networkService;
            this.cdnService = cdnService;

            shopHost = networkConfig.ShopHost;
            // Reads the "Provider"/"torsavia" entry into channel. A null result is replaced with
            // "" on the next line, so CreateOrder never serializes a null channel.
            channelStorage.GetValue("Provider", "torsavia", out channel);
            if (string.IsNullOrEmpty(channel)) channel = "";

            // 获取商城插件和公告数据
            GetPluginList("Init");
            GetNotice();
        }

        /// <summary> 获取公告 </summary>
        private void GetNotice()
        {
            // Runs off the calling thread. NoticeList is replaced with the request result, which
            // is null on any failure.
            Task.Run(() =>
            {
                string noticeUrl = shopHost + networkConfig.Notice;
                NoticeList = RequestNotice(noticeUrl);
            });
        }

        /// <summary> 获取插件列表 </summary>
        private void GetPluginList(string from = "")
        {
            // Clears PluginList first, so readers see null while the request runs.
            // RequestPluginList assigns the new list itself on success, and its return value is
            // discarded here.
            Task.Run(() =>
            {
                PluginList = null;
                RequestPluginList();
            });
        }

        /// <summary> 刷新插件列表 </summary>
        public void RefreshPluginList()
        {
            // The list is reloaded only when the authority update succeeds. UpdateAuthority runs
            // synchronously on the caller's thread before the background reload starts.
            if (UpdateAuthority())
            {
                GetPluginList("UserLogin");
            }
        }

        /// <summary> 更新授权 </summary>
        private bool UpdateAuthority()
        {
            try
            {
                // POSTs an empty body to the authority endpoint. The response is read as raw JSON
                // rather than through ResponseResult, and its "success" field becomes the result.
                string url = shopHost + networkConfig.UpdateAuthority;
                string result = HttpPostAsync(url, "");
                if (string.IsNullOrEmpty(result) || result.Contains("Exception") || result.Contains("StatusCode"))
                {
                    logger.Error("UpdateAuthority Error - " + result);
                    return false;
                }

                // Parse errors and an unconvertible "success" value end in the catch, which
                // returns false.
                JObject resultObj = JObject.Parse(result);
                bool success = resultObj["success"].Value<bool>();
                return success;
            }
            catch (Exception ex)
            {
                var errMsg = "UpdateAuthority Exception：" + ex.Message;
                logger.Error(errMsg);
                return false;
            }
        }

        #endregion

        #region 接口实现

        /// <summary> 插件列表 </summary>
        public IEnumerable<IPluginBrief> PluginList { get; private set; }

        /// <summary> 公告列表 </summary>
        public IEnumerable<INoticeDetail> NoticeList { get; private set; }

        /// <summary> 请求公告 </summary>
        private IEnumerable<INoticeDetail> RequestNotice(string url)
        {
            try
            {
                // Same failure test as every request method here: empty text, or text containing
                // either marker word, is logged as-is and yields null.
                string result = HttpGetAsync(url);
                if (string.IsNullOrEmpty(result) || result.Contains("Exception") || result.Contains("StatusCode"))
                {
                    logger.Error("RequestNotice Error - " + result);
                    return null;
                }

                ResponseResult<List<NoticeResult>> responseResult = appHelper
                    .DeserializeObject<ResponseResult<List<NoticeResult>>>(result);
                if (!responseResult.Success)
                {
                    // Builds one line per server error. For example, errors (E1, "bad") and (E2,
                    // "gone") give "E1:bad\nE2:gone\n".
                    string errString = "";
                    foreach (var err in responseResult.Errors)
                    {
                        errString += err.Code + ":" + err.Description + "\n";
                    }
                    logger.Error("RequestNotice Error - " + errString);
                    return null;
                }

                // Each NoticeResult is wrapped in a NoticeDetail. An empty Data list produces an
                // empty, non-null list.
                List<NoticeDetail> noticeList = new List<NoticeDetail>();
                foreach (var noticeResult in responseResult.Data)
                {
                    NoticeDetail noticeDetail = new NoticeDetail(noticeResult);
                    noticeList.Add(noticeDetail);
                }
                return noticeList;
            }
            catch (Exception ex)
            {
                var errMsg = "RequestNotice Exception：" + ex.Message;
                logger.Error(errMsg);
                return null;
            }
        }

        /// <summary> 单个插件授权 </summary>
        public IPluginAuthority RequestAuthoritySingle(string pluginId, string functionId)
        {
            try
            {
                // Ids are appended as-is without URL escaping. For example, pluginId "abc" and
                // functionId "7" give shopHost + AuthoritySingle +
                // "?plugin_id=abc&plugin_functional_id=7".
                string url = shopHost + networkConfig.AuthoritySingle + "?plugin_id=" + pluginId + "&plugin_functional_id=" + functionId;
                string result = HttpGetAsync(url);
                if (string.IsNullOrEmpty(result) || result.Contains("Exception") || result.Contains("StatusCode"))
                {
                    logger.Error("RequestAuthoritySingle Error - " + result);
                    return null;
                }

                ResponseResult<AuthorityResult> responseResult = appHelper.DeserializeObject<ResponseResult<AuthorityResult>>(result);
                if (!responseResult.Success)
                {
                    string errString = "";
                    foreach (var err in responseResult.Errors)
                    {
                        errString += err.Code + ":" + err.Description + "\n";
                    }
                    logger.Error("RequestAuthoritySingle Error - " + errString);
                    return null;
                }

                // Data is read as a single AuthorityResult here, unlike RequestAuthorityList,
                // which reads a list.
                PluginAuthority pluginAuthority = new PluginAuthority(responseResult.Data);
                return pluginAuthority;
            }
            catch (Exception ex)
            {
                var errMsg = "RequestAuthoritySingle Exception：" + ex.Message;
                logger.Error(errMsg);
                return null;
            }
        }
        
        /// <summary> 插件全部授权 </summary>
        public IEnumerable<IPluginAuthority> RequestAuthorityList(string pluginId)
        {
            try
            {
                // Same plugin_id key as the single form but without the function id, and Data is
                // read as a list of AuthorityResult.
                string url = shopHost + networkConfig.AuthorityList + "?plugin_id=" + pluginId;
                string result = HttpGetAsync(url);
                if (string.IsNullOrEmpty(result) || result.Contains("Exception") || result.Contains("StatusCode"))
                {
                    logger.Error("RequestAuthorityList Error - " + result);
                    return null;
                }

                ResponseResult<List<AuthorityResult>> responseResult = appHelper.DeserializeObject<ResponseResult<List<AuthorityResult>>>(result);
                if (!responseResult.Success)
                {
                    string errString = "";
                    foreach (var err in responseResult.Errors)
                    {
                        errString += err.Code + ":" + err.Description + "\n";
                    }
                    logger.Error("RequestAuthorityList Error - " + errString);
                    return null;
                }

                List<PluginAuthority> pluginAuthorityList = new List<PluginAuthority>();
                foreach (var data in responseResult.Data)
                {
                    PluginAuthority pluginAuthority = new PluginAuthority(data);
                    pluginAuthorityList.Add(pluginAuthority);
                }
                return pluginAuthorityList;
            }
            catch (Exception ex)
            {
                var errMsg = "RequestAuthorityList Exception：" + ex.Message;
                logger.Error(errMsg);
                return null;
            }
        }

        /// <summary> 插件分类 </summary>
        public IEnumerable<IPluginCategory> RequestCategoryList()
        {
            try
            {
                // No query string is added; the endpoint path alone selects the category list.
                string url = shopHost + networkConfig.PluginCategory;
                string result = HttpGetAsync(url);
                if (string.IsNullOrEmpty(result) || result.Contains("Exception") || result.Contains("StatusCode"))
                {
                    logger.Error("RequestCategoryList Error - " + result);
                    return null;
                }

                ResponseResult<List<CategoryResult>> responseResult = appHelper
                    .DeserializeObject<ResponseResult<List<CategoryResult>>>(result);
                if (!responseResult.Success)
                {
                    string errString = "";
                    foreach (var err in responseResult.Errors)
                    {
                        errString += err.Code + ":" + err.Description + "\n";
                    }
                    logger.Error("RequestCategoryList Error - " + errString);
                    return null;
                }

                List<PluginCategory> pluginCategoryList = new List<PluginCategory>();
                foreach (var data in responseResult.Data)
                {
                    PluginCategory pluginCategory = new PluginCategory(data);
                    pluginCategoryList.Add(pluginCategory);
                }
                return pluginCategoryList;
            }
            catch (Exception ex)
            {
                var errMsg = "RequestCategoryList Exception：" + ex.Message;
                logger.Error(errMsg);
                return null;
            }
        }

        /// <summary> 插件列表 </summary>
        public IEnumerable<IPluginBrief> RequestPluginList()
        {
            try
            {
                string url = shopHost + networkConfig.PluginList;
                string result = HttpGetAsync(url);
                if (string.IsNullOrEmpty(result) || result.Contains("Exception") || result.Contains("StatusCode"))
                {
                    logger.Error("RequestPluginList Error - " + result);
                    return null;
                }

                ResponseResult<List<PluginBriefResult>> responseResult = appHelper
                    .DeserializeObject<ResponseResult<List<PluginBriefResult>>>(result);

                if (!responseResult.Success)
                {
                    string errString = "";
                    foreach (var err in responseResult.Errors)
                    {
                        errString += err.Code + ":" + err.Description + "\n";
                    }
                    logger.Error("RequestPluginList Error - " + errString);
                    return null;
                }

                List<PluginBrief> pluginList = new List<PluginBrief>();
                foreach (var data in responseResult.Data)
                {
                    PluginBrief pluginBrief = new PluginBrief(data);
                    pluginList.Add(pluginBrief);
                }

                // This is the only request method that stores its result on the instance, so
                // calling it directly also refreshes PluginList. Failure paths leave PluginList as
                // it was.
                PluginList = pluginList;
                return pluginList;
            }
            catch (Exception ex)
            {
                var errMsg = "RequestPluginList Exception：" + ex.Message;
                logger.Error(errMsg);
                return null;
            }
        }

        /// <summary> 插件详情 </summary>
        /// <param name="pluginId"> 插件Id </param>
        public IPluginDetail RequestPluginDetail(string pluginId)
        {
            try
            {
                // Detail and charge lookups send the id as product_id, while trial and authority
                // calls send it as plugin_id.
                string url = shopHost + networkConfig.PluginDetail + "?product_id=" + pluginId;
                string result = HttpGetAsync(url);
                if (string.IsNullOrEmpty(result) || result.Contains("Exception") || result.Contains("StatusCode"))
                {
                    logger.Error("RequestPluginDetail Error - " + result);
                    return null;
                }

                ResponseResult<PluginDetailResult> responseResult = appHelper
                    .DeserializeObject<ResponseResult<PluginDetailResult>>(result);
                if (!responseResult.Success)
                {
                    string errString = "";
                    foreach (var err in responseResult.Errors)
                    {
                        errString += err.Code + ":" + err.Description + "\n";
                    }
                    logger.Error("RequestPluginDetail Error - " + errString);
                    return null;
                }

                PluginDetail pluginDetail = new PluginDetail(responseResult.Data);
                // Data.Size is turned into display text by appHelper.FormatFileSize and set on the
                // model after construction.
                string unitSize = appHelper.FormatFileSize(responseResult.Data.Size);
                pluginDetail.FileSize = unitSize;
                return pluginDetail;
            } 
            catch (Exception ex)
            {
                var errMsg = "RequestPluginDetail Exception：" + ex.Message;
                logger.Error(errMsg);
                return null;
            }   
        }

        /// <summary> 插件试用 </summary>
        public bool RequestPluginTry(string pluginId)
        {
            try
            {
                string url = shopHost + networkConfig.PluginTry + "?plugin_id=" + pluginId;
                string result = HttpGetAsync(url);
                if (string.IsNullOrEmpty(result) || result.Contains("Exception") || result.Contains("StatusCode"))
                {
                    logger.Error("RequestPluginTry Error - " + result);
                    return false;
                }

                // TrialResult content is never read; a successful wrapper alone makes the method
                // return true.
                ResponseResult<TrialResult> responseResult = appHelper.DeserializeObject<ResponseResult<TrialResult>>(result);
                if (!responseResult.Success)
                {
                    string errString = "";
                    foreach (var err in responseResult.Errors)
                    {
                        errString += err.Code + ":" + err.Description + "\n";
                    }
                    logger.Error("RequestPluginTry Error - " + errString);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                var errMsg = "RequestPluginTry Exception：" + ex.Message;
                logger.Error(errMsg);
                return false;
            }
        }

        /// <summary> 插件收费信息 </summary>
        public IChargeInfo RequestChargeInfo(string pluginId)
        {
            try
            {
                // Uses the PluginGoods endpoint with the product_id key, like RequestPluginDetail.
                string url = shopHost + networkConfig.PluginGoods + "?product_id=" + pluginId;
                string result = HttpGetAsync(url);
                if (string.IsNullOrEmpty(result) || result.Contains("Exception") || result.Contains("StatusCode"))
                {
                    logger.Error("RequestChargeInfo Error - " + result);
                    return null;
                }

                ResponseResult<ChargeResult> responseResult = appHelper.DeserializeObject<ResponseResult<ChargeResult>>(result);
                if (!responseResult.Success)
                {
                    string errString = "";
                    foreach (var err in responseResult.Errors)
                    {
                        errString += err.Code + ":" + err.Description + "\n";
                    }
                    logger.Error("RequestChargeInfo Error - " + errString);
                    return null;
                }

                ChargeInfo chargeInfo = new ChargeInfo(responseResult.Data);
                return chargeInfo;
            }
            catch (Exception ex)
            {
                var errMsg = "RequestChargeInfo Exception：" + ex.Message;
                logger.Error(errMsg);
                return null;
            }
        }

        /// <summary> 请求生成订单 </summary>
        public string CreateOrder(string goodsId)
        {
            try
            {
                // The order is fixed at one unit with no coupon, and channel is the constructor
                // value. Serialized it looks like
                // {"goodsId":"g1","number":1,"couponNo":"","channel":""} when storage had no
                // channel.
                Dictionary<string, object> paramDict = new Dictionary<string, object>
                {
                    { "goodsId", goodsId },                  // 商品Id
                    { "number", 1 },                                 // 购买数量
                    { "couponNo", "" },                            // 优惠券号
                    { "channel", channel }                                   // 渠道域名
                };
                string param = JsonConvert.SerializeObject(paramDict);

                string url = shopHost + networkConfig.CreateOrder;
                // Posted as JSON text through the same helper that UpdateAuthority uses.
                string result = HttpPostAsync(url, param);
                if (string.IsNullOrEmpty(result) || result.Contains("Exception") || result.Contains("StatusCode"))
                {
                    logger.Error("CreateOrder Error - " + result);
                    return null;
                }

                ResponseResult<OrderResult> responseResult = appHelper.DeserializeObject<ResponseResult<OrderResult>>(result);
                if (!responseResult.Success)
                {
                    string errString = "";
                    foreach (var err in responseResult.Errors)
                    {
                        errString += err.Code + ":" + err.Description + "\n";
                    }
                    logger.Error("CreateOrder Error - " + errString);
                    return null;
                }

                // Returns the order number (No), not Id. This is the value RequestOrderStatus
                // sends as order_no.
                OrderResult order = responseResult.Data;
                logger.Debug("create order => orderId:" + order.Id + " orderNumber:" + order.No + " goodsName:" + order.Name + " totalPrice:￥" + order.TotalAmount + " createTime:" + order.CreateTime);
                return order.No;
            }
            catch (Exception ex)
            {
                var errMsg = "CreateOrder Exception：" + ex.Message;
                logger.Error(errMsg);
                return null;
            }
        }

        /// <summary> 查询订单状态 </summary>
        public int RequestOrderStatus(string orderId)
        {
            try
            {
                // The orderId argument goes into the order_no parameter, so pass the number that
                // CreateOrder returned.
                string url = shopHost + networkConfig.OrderStatus + "?order_no=" + orderId;
                string result = HttpGetAsync(url);
                if (string.IsNullOrEmpty(result) || result.Contains("Exception") || result.Contains("StatusCode"))
                {
                    logger.Error("RequestOrderStatus Error - " + result);
                    // Every failure path returns 0, the same value a server status of 0 gives, so
                    // the result alone cannot tell them apart.
                    return 0;
                }

                ResponseResult<OrderStatusResult> responseResult = appHelper.DeserializeObject<ResponseResult<OrderStatusResult>>(result);
                if (!responseResult.Success)
                {
                    string errString = "";
                    foreach (var err in responseResult.Errors)
                    {
                        errString += err.Code + ":" + err.Description + "\n";
                    }
                    logger.Error("RequestOrderStatus Error - " + errString);
                    return 0;
                }

                string orderNumber = responseResult.Data.No;
                int orderStatus = responseResult.Data.Status;
                // Logs the number and status pair before returning only the status.
                logger.Debug(string.Format("request order status => orderNumber:{0} status:{1}", orderNumber, orderStatus));

                return orderStatus;
            }
            catch (Exception ex)
            {
                var errMsg = "RequestOrderStatus Exception：" + ex.Message;
                logger.Error(errMsg);
                return 0;
            }
        }

        /// <summary> 生成支付二维码 </summary>
        public string RequestQRCode(string url)
        {
            // The url is fetched as given, without the shop host. The raw response text is
            // returned unparsed, and exceptions from the helper reach the caller.
            string result = HttpGetAsync(url);
            if (string.IsNullOrEmpty(result) || result.Contains("Exception") || result.Contains("StatusCode"))
            {
                logger.Error("RequestQRCode Error - " + result);
                return null;
            }
            return result;
        }

        /// <summary> 请求应用配置 </summary>
        public string RequestAppConfig()
        {
            // Returns the raw configuration text without deserializing it. Like RequestQRCode, it
            // has no catch.
            string url = shopHost + networkConfig.AppConfig;
            string result = HttpGetAsync(url);
            if (string.IsNullOrEmpty(result) || result.Contains("Exception") || result.Contains("StatusCode"))
            {
                logger.Error("RequestAppConfig Error - " + result);
                return null;
            }

            return result;
        }
        #endregion
        
        #region 帮助函数

        /// <summary> Http Get Async </summary>
        private string HttpGetAsync(string url)
        {
            // Each call takes a client from networkService and lets appHelper perform the request.
            // The method returns only once the response text is available.
            HttpClient httpClient = networkService.CreateHttpClient();

            string response = appHelper.HttpGetAsync(httpClient, url);
            return response;
        }

        /// <summary> Http Post Async </summary>
        private string HttpPostAsync(string url, string paramJson)
        {
            // Same pattern as the GET helper, with paramJson as the request body; UpdateAuthority
            // passes an empty string.
            HttpClient httpClient = networkService.CreateHttpClient();
            string response = appHelper.HttpPostAsync(httpClient, url, paramJson);
            return response;
        }
        #endregion

    }
}
