using System;

using System.Threading.Tasks;
using System.Collections.Generic;

namespace Calabash.Common
{
    public interface IUpdateProvider
    {
        /// <summary>
        /// 检查更新
        /// </summary>
        /// <returns></returns>
        Task<ICheckUpdateResult> CheckUpdate();

        /// <summary>
        /// 开始更新
        /// </summary>
        void Update();

        /// <summary>
        /// 扩展参数
        /// </summary>
        /// <param name="prvoider"></param>
        void SetExtendArgumentsPrvoider(Func<IEnumerable<string>> prvoider);
        /// <summary>
        /// The extra-arguments provider is a Func, so its arguments are produced when it is called,
        /// not fixed when it is registered.
        /// </summary>
        event EventHandler StartingUpdateProcess;
    }

}
