/*
 * Supplies a fixed set of read-only string settings, grouped by name into login, user, shop,
 * plugin, order, update, notice, download, daemon and payment entries. Login, user and shop each
 * come as a Host and GlobalHost pair, while the other entries are single values; implementations
 * decide the actual text, and the interface offers no way to change it.
 */
namespace torsavia.Abstract
{
    public interface INetworkConfiguration
    {
        string LoginHost { get; }

        string LoginGlobalHost { get; }

        string LoginSession { get; }

        string LoginImageCode { get; }

        string LoginMessageCode { get; }

        string LoginCountries { get; }

        string LoginToken { get; }

        string LoginClientId { get; }

        string UserHost { get; }

        string UserGlobalHost { get; }

        string UserInfo { get; }

        string ShopHost { get; }

        string ShopGlobalHost { get; }

        string AuthoritySingle { get; }

        string AuthorityList { get; }

        string PluginCategory { get; }

        string PluginList { get; }

        string PluginDetail { get; }

        string PluginTry { get; }

        string PluginGoods { get; }

        string CreateOrder { get; }

        string OrderStatus { get; }

        string UpdateAuthority { get; }

        string AppConfig { get; }

        string Notice { get; }

        string DownloadHost { get; }

        string DownloadBeta { get; }

        string DownloadConfig { get; }

        string DaemonConfig { get; }

        string PayHost { get; }

        string AliPay { get; }

        string WeChatPay { get; }
    }
}
