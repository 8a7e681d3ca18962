/*
 * OwnerWindow is write-only, so through this interface the view model receives its window but no
 * caller can read it back.
 */
using System.Windows;

namespace Calabash.UI.Common
{
    /// <summary>
    /// 基础的窗口数据模型，一般情况下用於展示窗口内容以及处理窗口内控件交互。
    /// 继承自此接口的ViewModel自主立项管理窗体内容，但窗口需要外部设置进来
    /// </summary>
    public interface IWindowViewModel : IViewModel
    {
        Window OwnerWindow { set; }
    }
}
