namespace Calabash.Common
{
    /// <summary>
    /// 主机给启动控制器
    /// </summary>
    public interface IStartupController
    {
        /// <summary>
        /// 输出一个通知消息
        /// </summary>
        /// <param name="msg"></param>
        void Message(string msg);

        /// <summary>
        /// 退出
        /// </summary>
        void Abort(string error_msg, string title);

        /// <summary>
        /// 进度增长
        /// </summary>
        /// <param name="value"></param>
        void Process(int value);
    }
}
