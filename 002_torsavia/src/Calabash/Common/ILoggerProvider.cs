/*
 * Hands out an ILogger for a given log name.
 */
namespace Calabash.Common
{
    /// <summary>
    /// 日志提供程序的接口
    /// </summary>
    public interface ILoggerProvider
    {
        ILogger GetLogger(string logName);
    }
}
