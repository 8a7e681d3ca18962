/*
 * A package for sale: length in days and as a Duration string, a wallet amount, prices held as
 * strings, the functions it includes, and flags for new and online.
 */
using System.Collections.Generic;

namespace torsavia.Abstract
{
    /// <summary>
    /// 出售的物品
    /// </summary>
    public interface IGoodsDetail
    {
        string Id { get; }
        string Name { get; }
        string Description { get; }
        int Days { get; }
        long Wallet { get; }
        string Duration { get; }
        string PerPrice { get; }
        string PayablePrice { get; }

        IEnumerable<string> Functions { get; }

        bool IsNew { get;}
        bool IsOnline { get; }

    }
}
