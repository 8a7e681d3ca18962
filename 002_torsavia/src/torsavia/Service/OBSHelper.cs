/*
 * Wraps OBSContext for the rest of the app. If OBS is ready at construction, it registers an init
 * callback. When OBS fires that callback, the helper queues a UI-thread task that reads the global
 * and profile config and then signals init_completed. WaitOBSInit blocks on that signal. The other
 * members forward to native entry points.
 */
using Calabash.Common;
using OBS;
using torsavia.Abstract;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace torsavia.Service
{
    [Inject(LifetimeType.Singleton)]
    public class OBSHelper : IOBSHelper
    {
        private readonly OBSContext obs;

        /// <summary>
        /// Stored in a field so the garbage collector cannot reclaim the delegate while native code
        /// holds its pointer.
        /// </summary>
        private OBSContext.eca_callback_handler_t obs_init_handler;
        /// <summary>
        /// Manual reset means that once it is set, it stays signalled, so every later WaitOBSInit
        /// returns at once.
        /// </summary>
        private ManualResetEvent init_completed = new ManualResetEvent(false);

        public OBSHelper(OBSContext obs)
        {
            this.obs = obs;
            obs_init_handler = new OBSContext.eca_callback_handler_t(OBSInit);

            if (obs.Ready)
            {
                obs._eca_set_obs_init_handler(obs_init_handler);
            }
        }

        private void OBSInit()
        {
            obs._obs_ui_run_task(x =>
            {
                obs._obs_get_global_config();
                obs._obs_get_profile_config();
                obs._obs_get_profile_config();
                init_completed.Set();
            }, IntPtr.Zero);
        }

        public void WaitOBSInit()
        {
            // Waits with no timeout. If init was never registered, for example because Ready was
            // false, this never returns.
            init_completed.WaitOne();
        }

        public void OBSUITaskRun(Action callback)
        {
            obs._obs_ui_run_task(x =>
            {
                callback?.Invoke();
            }, IntPtr.Zero);
        }

        public IntPtr GetProfileConfig()
        {
            if (obs.Ready)
            {
                return obs._obs_get_profile_config();
            }

            return IntPtr.Zero;
        }

        public IntPtr GetGlobalConfig()
        {
            // Unlike GetProfileConfig, this calls into native code without checking Ready.
            return obs._obs_get_global_config();
        }

        public bool GetProfilePath(out string path, string file)
        {
            bool result = false;
            path = string.Empty;
            // A 1024-byte native buffer receives the UTF-8 path. It is decoded only when the
            // native call returns a positive value, and it is freed on both paths.
            var ptr = Marshal.AllocHGlobal(1024);
            if (obs._obs_get_profile_path(ptr, 1024, file) > 0)
            {
                var m = new OBS.libobs.UTF8StringMarshaler();
                path = m.MarshalNativeToManaged(ptr) as string;
                result = true;
            }
            Marshal.FreeHGlobal(ptr);
            return result;
        }

        public bool Ready => obs.Ready;
    }
}
