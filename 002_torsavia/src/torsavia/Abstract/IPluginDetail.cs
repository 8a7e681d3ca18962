/*
 * Full read-only description of one plugin: identity, versions, categories, file size, resource
 * URL, the supported Obs version range, pictures, description, links and author, plus online, hot,
 * reboot and danmu-server flags. Unlike IPluginBrief it carries BetaVersion and download data, and
 * it lets callers set the version, pricing, expiry and state fields.
 */
using System.Collections.Generic;

namespace torsavia.Abstract
{
    public interface IPluginDetail
    {
        string Id { get; }

        string Name { get; }

        string OriginName { get; }

        string Icon { get; }

        string Version { get; set; }

        string BetaVersion { get; set; }

        IEnumerable<string> Categories { get; }

        string FileSize { get; }

        string ResourceUrl { get; }

        string ObsMinVersion { get; }

        string ObsMaxVersion { get; }

        IEnumerable<string> Pictures { get; }

        string Description { get; }

        string GuideUrl { get; }

        string OfficialUrl { get; }

        string Author { get; }

        bool IsOnline { get; }

        bool IsHot { get; }

        bool IsNeedReboot { get; }

        bool IsNeedDanmuServer { get; }

        string PluginType { get; }

        bool IsCharge { get; set; }

        bool IsPay { get; set; }

        bool ShowChargeButton { get; set; }

        long LeftSeconds { get; set; }

        string ExpireInfo { get; set; }

        string State { get; set; }

        string PluginInfo { get; }
    }
}
