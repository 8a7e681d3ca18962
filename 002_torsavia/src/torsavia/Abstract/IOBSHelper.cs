using System;

namespace torsavia.Abstract
{
    public interface IOBSHelper
    {
        /// <summary>
        /// True once the OBS UI thread is ready; check it before posting UI tasks.
        /// </summary>
        bool Ready { get; }
        /// <summary>
        /// 应用线程线程等待obs ui线程初始化创建完毕
        /// </summary>
        void WaitOBSInit();

        /// <summary>
        /// 投递obs ui界面线程任务
        /// </summary>
        /// <param name="callback">界面任务</param>
        void OBSUITaskRun(Action callback);
        /// <summary>
        /// These return native config handles as raw pointers, so they must not be freed here.
        /// </summary>
        IntPtr GetProfileConfig();
        IntPtr GetGlobalConfig();

        bool GetProfilePath(out string path, string file);
    }
}
