/*
 * Shop contract: PluginList and NoticeList properties alongside RefreshPluginList, and Request
 * methods covering authority for one function or a whole plugin, categories, plugin list and
 * detail, trial, charge info, order status, QR codes and app config; CreateOrder takes a goods id
 * and returns a string.
 */
using System.Collections.Generic;

namespace torsavia.Abstract
{
    public interface IShopService
    {
        IEnumerable<IPluginBrief> PluginList { get;}
        IEnumerable<INoticeDetail> NoticeList { get; }

        void RefreshPluginList();
        IPluginAuthority RequestAuthoritySingle(string pluginId, string functionId);
        IEnumerable<IPluginAuthority> RequestAuthorityList(string pluginId);

        IEnumerable<IPluginCategory> RequestCategoryList();
        IEnumerable<IPluginBrief> RequestPluginList();
        IPluginDetail RequestPluginDetail(string pluginId);
        bool RequestPluginTry(string pluginId);
        IChargeInfo RequestChargeInfo(string pluginId);
        string CreateOrder(string goodsId);
        int RequestOrderStatus(string orderId);
        string RequestQRCode(string url);
        string RequestAppConfig();
    }
}
