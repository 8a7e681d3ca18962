using System.Collections;
using System.Collections.Generic;
using Calabash.UI.Common;

namespace torsavia.Abstract
{
    /// <summary>
    /// 充值的窗口
    /// </summary>
    public interface IChargeWindow : IWindowViewModel
    {
        /// <summary>
        /// 插件的Id
        /// </summary>
        string PluginId { get; set; }

        /// <summary>
        /// 如果是通过功能进入的，会加这个
        /// </summary>
        string FunctionId { get; set; }


        /// <summary>
        /// 可用的套餐
        /// </summary>
        IEnumerable<IGoodsDetail> GoodsList { get; }
    }
}
