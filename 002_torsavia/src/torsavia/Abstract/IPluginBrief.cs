/*
 * Read-only summary of one plugin for list display: identity and text fields, category names,
 * function details, pricing and trial flags, and expiry as remaining seconds plus display text and
 * colour. ShowStartButton and State are its only settable members, so list code can update them in
 * place.
 */
using System.Collections.Generic;

namespace torsavia.Abstract
{
    public interface IPluginBrief
    {
        string Id { get; }

        string Name { get; }

        string OriginName { get; }

        string Icon { get; }

        string Version { get; }

        string KeyWords { get; }

        string BriefDesc { get; }

        string DetailDesc { get; }

        IEnumerable<string> Categories { get; }

        IEnumerable<IFunctionDetail> Functions { get; }

        bool IsOnline { get; }

        bool IsCharge { get; }

        bool IsPay { get; }

        bool IsTrial { get; }

        bool IsNeedDanmuServer { get; }

        bool ShowChargeButton { get; }

        bool ShowStartButton { get; set; }

        long LeftSeconds { get; }

        string ExpireInfo { get; }

        string ExpireColor { get; }

        string State { get; set; }

        string PluginType { get; }

        string ReleaseDate { get; }
    }
}
