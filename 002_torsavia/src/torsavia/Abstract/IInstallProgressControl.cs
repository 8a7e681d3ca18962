/*
 * Start and Stop bracket one plugin's installation by id; a call to Stop without isNormalEnd
 * counts as a normal end.
 */
namespace torsavia.Abstract
{
    /// <summary>
    /// 安装进度控制器
    /// </summary>
    public interface IInstallProgressControl
    {
        void Start(string pluginId);
        void Stop(string pluginId, bool isNormalEnd = true);
    }
}
