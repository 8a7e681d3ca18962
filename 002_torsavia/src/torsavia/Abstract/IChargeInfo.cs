/*
 * Purchase data for one plugin: its id, name and type, the goods on sale, and the functions those
 * goods cover.
 */
using System.Collections;
using System.Collections.Generic;

namespace torsavia.Abstract
{
    public interface IChargeInfo
    {
        string PluginId { get; }
        string PluginName { get; }
        string PluginType { get; }
        IEnumerable<IGoodsDetail> GoodsList { get; }

        IEnumerable<IFunctionDetail> FunctionList { get; }

    }

    
}
