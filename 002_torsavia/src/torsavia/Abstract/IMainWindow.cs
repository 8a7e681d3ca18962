/*
 * Main window view model: category and plugin lists, one plugin's details, and commands to change
 * login, choose a category or plugin, and buy or install.
 */
using System.Collections.Generic;
using System.Xml.XPath;
using System.Windows.Input;
using Calabash.UI.Common;

namespace torsavia.Abstract
{


    public interface IMainWindow : IWindowViewModel
    {
        IEnumerable<IPluginCategory> CategoryList { get;}
        IEnumerable<IPluginBrief> PluginList { get; }

        IPluginDetail PluginDetail { get; }//获取某个插件的详细信息

        ICommand ChangeLogin { get; }
        ICommand ChooseCategory { get; }
        ICommand ChoosePlugin { get; }
        ICommand BuyPlugin { get; }
        ICommand InstallPlugin { get; }
    }
}
