namespace torsavia.Abstract
{
    /// <summary>
    /// 启动参数
    /// </summary>
    public interface IDaemonStartupArgumentProvider
    {
        /// <summary>
        /// 进程的互斥量
        /// </summary>
        string AppMutexName { get; }

        /// <summary>
        /// 进程唯一退出的触发器名称
        /// </summary>
        string ExitEventName { get; }

        /// <summary>
        /// 和父进程通信的共享内存名称
        /// </summary>
        string ShareMemoryName { get; }
    }
}
