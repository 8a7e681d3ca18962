/*
 * One chargeable plugin function: id, owning plugin, display name, description and icon, a sort
 * number, the wallet amount left, and an expiry date.
 */
using System;

namespace torsavia.Abstract
{
    /// <summary>
    /// 充值功能的描述
    /// </summary>
    public interface IFunctionDetail
    {
        string Id { get; }
        string PluginId { get; }
        string Name { get; }

        string Description { get; }
        string Icon { get; }
        int SortNumber { get; }

        long WalletLeft { get; }
        DateTime ExpireDate { get; }
    }
}
