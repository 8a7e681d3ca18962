namespace torsavia.Abstract
{
    /// <summary>
    /// 专门处理下载进程的辅助程序
    /// </summary>
    public interface IDaemonDownloadService
    {
        /// <summary>
        /// 检查当前状态是正常的
        /// </summary>
        /// <returns></returns>
        bool IsDaemonRightState();

        /// <summary>
        /// 下载进程
        /// </summary>
        /// <returns></returns>
        bool DownloadDaemon();
    }
}
