/*
 * Login window view model exposing the entered phone number, image code and message code, the same
 * inputs that ILoginService's request methods take.
 */
using Calabash.UI.Common;
namespace torsavia.Abstract
{
    public interface ILoginWindow : IWindowViewModel
    {

        string PhoneNumber { get; }
        string ImageCode { get; }
        string MessageCode { get; }
        /// <summary>
        /// 显示界面的时候是不是需要跳转操作
        /// </summary>
        string Redirect { set; get; }
    }

}
