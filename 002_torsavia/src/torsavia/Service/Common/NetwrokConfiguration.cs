/*
 * Reads the App:Api section of the application configuration once, in the constructor, and
 * flattens it into read-only strings. The section is bound into ApiObject and its five nested
 * groups (Login, User, Shop, Download, Pay), and each group is copied only when present. Endpoint
 * paths fall back to an empty string when their key is missing, while hosts keep whatever the
 * binder produced, null included. Download and Pay paths are joined onto their group's host, so
 * those properties hold full addresses rather than paths.
 */
using Calabash.Common;
using Microsoft.Extensions.Configuration;
using torsavia.Abstract;

namespace torsavia.Service.Common
{
    /// <summary>
    /// The Inject attribute marks the class with the Singleton lifetime type. Every value is copied
    /// in the constructor, so an existing instance does not see later configuration changes.
    /// </summary>
    [Inject (Calabash.Common.LifetimeType.Singleton)]
    public class NetwrokConfiguration : INetworkConfiguration
    {
        public NetwrokConfiguration(IConfiguration config)
        {
            var section = config.GetSection("App:Api");
            // Get returns null when the section is absent, and the check below then leaves every
            // property null. BindNonPublicProperties lets the binder also set properties that have
            // non-public setters.
            var options = section.Get<ApiObject>(option =>
            {
                option.BindNonPublicProperties = true;
            });
            if (options != null)
            {
                var login = options.login;
                if (login != null)
                {
                    // Hosts are copied as they are, so a missing host key stays null, unlike the
                    // paths below.
                    LoginHost = login.host;
                    LoginGlobalHost = login.gHost;

                    // When the login group exists, paths fall back to an empty string, so joining
                    // a host with one of these paths never meets a null path.
                    LoginSession = login.session ?? "";
                    LoginImageCode = login.imageCode ?? "";
                    LoginMessageCode = login.messageCode ?? "";

                    LoginCountries = login.countries ?? "";
                    LoginToken = login.token ?? "";
                    LoginClientId = login.clientId ?? "";
                }

                var user = options.user;
                if (user != null)
                {
                    UserHost = user.host;
                    UserGlobalHost = user.gHost;
                    UserInfo = user.userInfo ?? "";
                }                

                var shop = options.shop;
                if (shop != null)
                {
                    ShopHost = shop.host;
                    ShopGlobalHost = shop.gHost;

                    AuthoritySingle = shop.authoritySingle ?? "";
                    AuthorityList = shop.authorityList ?? "";

                    PluginCategory = shop.pluginCategory ?? "";
                    PluginList = shop.pluginList ?? "";
                    PluginDetail = shop.pluginDetail ?? "";
                    // These three keys feed properties with different names: tryTrail becomes
                    // PluginTry, goodsList becomes PluginGoods and orderSatus becomes OrderStatus.
                    PluginTry = shop.tryTrail ?? "";
                    PluginGoods = shop.goodsList ?? "";

                    CreateOrder = shop.createOrder ?? "";
                    OrderStatus = shop.orderSatus ?? "";

                    UpdateAuthority = shop.updateAuthority ?? "";
                    // AppConfig comes from the shop group's config key, not from a group of its
                    // own.
                    AppConfig = shop.config ?? "";

                    Notice = shop.notice ?? "";
                }

                var download = options.download;
                if (download != null) 
                {
                    DownloadHost = download.host;
                    // String concatenation treats a null part as empty. Host "H/" with beta
                    // "b.json" gives "H/b.json", a missing beta gives just "H/", and a missing
                    // host gives only the path.
                    DownloadBeta = download.host + download.beta;
                    DownloadConfig = download.host + download.config;
                    DaemonConfig = download.host + download.daemon;
                }

                var pay = options.pay;
                if (pay != null)
                {
                    // As with Download, PayHost keeps the bare host while the two pay entries are
                    // stored already joined to it.
                    PayHost = pay.host;

                    AliPay = pay.host + pay.ali;
                    WeChatPay = pay.host + pay.wechat;
                }
            }
        }

        /// <summary>
        /// Each property is get-only and assigned only in the constructor, and any property whose
        /// group is absent from configuration stays null.
        /// </summary>
        public string LoginHost { get; }
        public string LoginGlobalHost { get; }
        public string LoginSession { get; }
        public string LoginImageCode { get; }
        public string LoginMessageCode { get; }
        public string LoginCountries { get; }
        public string LoginToken { get; }
        public string LoginClientId { get; }
        public string UserHost { get; }
        public string UserGlobalHost { get; }
        public string UserInfo { get; }

        public string ShopHost { get; }
        public string ShopGlobalHost { get; }
        public string AuthoritySingle { get; }
        public string AuthorityList { get; }
        public string PluginCategory { get; }
        public string PluginList { get; }
        public string PluginDetail { get; }
        public string PluginTry { get; }
        public string PluginGoods { get; }
        public string CreateOrder { get; }
        public string OrderStatus { get; }
        public string UpdateAuthority { get; }
        public string AppConfig { get; }
        public string Notice { get; }

        public string DownloadHost { get; }
        public string DownloadBeta { get; }
        public string DownloadConfig { get; }
        public string DaemonConfig { get; }

        public string PayHost { get; }
        public string AliPay { get; }
        public string WeChatPay { get; }
    }

    
    /// <summary>
    /// Binding target for App:Api. Configuration keys match property names ignoring case, so login,
    /// user, shop, download and pay bind to child sections of those names.
    /// </summary>
    public class ApiObject {
        public Login login { get; set; }
        public User user { get; set; }
        public Shop shop { get; set; }
        public Download download { get; set; }
        public Pay pay { get; set; }
    }
    
    public class Login {
        public string host { get; set; }
        public string gHost { get; set; }
        public string session { get; set; }
        public string imageCode { get; set; }
        public string messageCode { get; set; }
        public string countries { get; set; }
        public string token { get; set; }
        public string clientId { get; set; }
    }

    public class User {
        public string host { get; set; }
        public string gHost { get; set; }
        public string userInfo { get; set; }
    }

    public class Shop {
        public string host { get; set; }
        public string gHost { get; set; }
        public string authoritySingle { get; set; }
        public string authorityList { get; set; }
        public string pluginCategory { get; set; }
        public string pluginList { get; set; }
        public string pluginDetail { get; set; }
        /// <summary>
        /// Property names must match the configuration keys, spelling included. tryTrail and
        /// orderSatus bind only to keys spelled that way.
        /// </summary>
        public string tryTrail { get; set; }
        public string goodsList { get; set; }
        public string createOrder { get; set; }
        public string orderSatus { get; set; }
        public string updateAuthority { get; set; }
        public string config { get; set; }
        public string notice { get; set; }
    }
    
    public class Download {
        public string host { get; set; }
        public string beta { get; set; }
        public string config { get; set; }
        public string daemon { get; set; }
    }
    
    public class Pay {
        public string host { get; set; }
        public string ali { get; set; }
        public string wechat { get; set; }
    }
}
