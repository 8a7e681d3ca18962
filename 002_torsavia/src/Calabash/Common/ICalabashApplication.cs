/*
 * Contract for the application host: Run starts it, Shutdown ends it with an exit code, and
 * ServiceProvider gives access to its services.
 */
namespace Calabash.Common
{
    public interface ICalabashApplication
    {
        ICalabashServiceProvider ServiceProvider { get; }

        /// <summary>
        /// 启动运行
        /// </summary>
        /// <returns>-1表示出错，0及正数表示正常启动</returns>
        int Run();
        void Shutdown(int exitCode = 0);
    }
}
