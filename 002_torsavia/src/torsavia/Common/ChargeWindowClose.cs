/*
 * Plain message types with no behaviour. Each class only carries the values passed to its
 * constructor, and most carry none at all. The classes that do carry values keep them in read-only
 * properties set once in the constructor, so an instance can be passed from sender to handler
 * without being changed on the way.
 */
namespace torsavia.Common
{

    public class CDNLineChanged
    {
        public CDNLineChanged () {}
    }

    public class ChargeWindowClose
    {
        public ChargeWindowClose () {}
    }

    public class CreateChargeWindow
    {
        public CreateChargeWindow(string pluginId, string functionId)
        {
            PluginId = pluginId;
            FunctionId = functionId;
        }

        public string PluginId { get; }
        public string FunctionId { get; }
    }

    public class CreateLoginWindow
    {
        /// <summary>
        /// Redirect defaults to null when no value is passed.
        /// </summary>
        public CreateLoginWindow(string redirect = null)
        {
            Redirect = redirect;
        }

        public string Redirect { get; }
    }

    public class CreateMainWindow
    {
        public CreateMainWindow()
        {
        }
    }

    public class GetNewPluginList
    {
        public GetNewPluginList ()
        {
        }
    }

    public class LoginWindowClose
    {
        public LoginWindowClose () { }
    }

    public class MainWindowClose
    {
        public MainWindowClose ()
        {
        }
    }

    public class OBSExit
    {
        public OBSExit() { }
    }

    public class OrderPaySuccess
    {
        public OrderPaySuccess(string plugin_id, string function_id)
        {
            PluginId = plugin_id;
            FunctionId = function_id;
        }

        /// <summary>
        /// Unlike the other id carriers, these have private setters, but they are still assigned
        /// only in the constructor.
        /// </summary>
        public string PluginId { get; private set; }
        public string FunctionId { get; private set; }
    }

    public class PluginAuthorityFailed
    {
        public PluginAuthorityFailed(string pluginId, string functionId)
        {
            PluginId = pluginId;
            FunctionId = functionId;
        }

        public string PluginId { get; }
        public string FunctionId { get; }
    }

    public class PluginInstallProgress
    {
        /// <summary>
        /// Progress is carried as a string, and no format is enforced here.
        /// </summary>
        public PluginInstallProgress(string pluginId, string progress)
        {
            this.PluginId = pluginId;
            this.Progress = progress;
        }

        public string PluginId { get; private set; }
        public string Progress { get; private set; }
    }

    public class QRCodeGetSuccess 
    {
        /// <summary>
        /// The snake-case parameters map in order to the PascalCase properties: key, order id, then
        /// QR code string.
        /// </summary>
        public QRCodeGetSuccess (string key, string order_id, string qr_code_str)
        {
            Key = key;
            OrderId = order_id;
            QRCodeStr = qr_code_str;
        }

        public string Key { get; }
        public string OrderId { get; }
        public string QRCodeStr { get; }
    }
}
