namespace torsavia.Abstract
{
    /// <summary>
    /// 弹幕守护进程的工厂：创建时检查、下载并启动daemon，释放时停止它
    /// </summary>
    public interface IDanmuSessionFactory
    {
    }
}
