/*
 * Loads the obs, obs-frontend-api and torsavia native modules at run time and binds their exports
 * to delegate fields. An export that cannot be found stays null and is called through ?. or a null
 * check. Initialize subscribes to the login messages, pushes the current user if one is logged in,
 * registers the managed callbacks with the plug-in, connects two plug-in signals and hooks
 * frontend events. The user info for native code lives in unmanaged memory: three UTF-8 strings
 * plus a user_info_t copy. It is rebuilt under user_info_lock on login or change and freed on
 * logout.
 */
using Calabash.Common;
using torsavia.Common;
using System;
using System.Runtime.InteropServices;

namespace torsavia.Service
{
    /// <summary>
    /// Binds TorsaViaHelper to OBS and the native torsavia OBS plug-in, and keeps the user info
    /// handed to the plug-in in step with the logged-in user.
    /// </summary>
    public partial class TorsaViaHelper
    {
        const string OBS_MODULE = "obs";
        const string OBS_FRONTEND_MODULE = "obs-frontend-api";
        const string TORSAVIA_MODULE = "torsavia";

        /// <summary>
        /// Guards the three string pointers, user_info and user_info_ptr. UpdateUserInfo calls
        /// CleanUserInfo while holding the lock, which works because Monitor locks are re-entrant.
        /// </summary>
        readonly object user_info_lock = new object();

        private void Initialize()
        {
            // A failed load gives IntPtr.Zero, and GetExport then returns null for each export of
            // that module; an absent module disables only its own functions.
            IntPtr obs = LoadNativeModule(OBS_MODULE);
            obs_source_get_id = GetExport<obs_source_get_id_fn>(obs, nameof(obs_source_get_id));
            obs_source_get_name = GetExport<obs_source_get_name_fn>(obs, nameof(obs_source_get_name));
            obs_source_active = GetExport<obs_source_active_fn>(obs, nameof(obs_source_active));
            obs_scene_from_source = GetExport<obs_scene_from_source_fn>(obs, nameof(obs_scene_from_source));
            obs_enum_all_sources = GetExport<obs_enum_all_sources_fn>(obs, nameof(obs_enum_all_sources));
            obs_enum_scenes = GetExport<obs_enum_scenes_fn>(obs, nameof(obs_enum_scenes));
            obs_enum_modules = GetExport<obs_enum_modules_fn>(obs, nameof(obs_enum_modules));
            obs_get_module_binary_path = GetExport<obs_get_module_binary_path_fn>(obs, nameof(obs_get_module_binary_path));

            IntPtr frontend = LoadNativeModule(OBS_FRONTEND_MODULE);
            obs_frontend_get_main_window = GetExport<obs_frontend_get_main_window_fn>(frontend, nameof(obs_frontend_get_main_window));
            obs_frontend_get_main_window_handle = GetExport<obs_frontend_get_main_window_handle_fn>(frontend, nameof(obs_frontend_get_main_window_handle));
            obs_frontend_add_event_callback = GetExport<obs_frontend_add_event_callback_fn>(frontend, nameof(obs_frontend_add_event_callback));

            IntPtr plugin = LoadNativeModule(TORSAVIA_MODULE);
            set_get_user_info_callback = GetExport<set_get_user_info_callback_fn>(plugin, nameof(set_get_user_info_callback));
            set_request_login_callback = GetExport<set_request_login_callback_fn>(plugin, nameof(set_request_login_callback));
            set_request_payment_callback = GetExport<set_request_payment_callback_fn>(plugin, nameof(set_request_payment_callback));
            get_torsavia_signal_handler = GetExport<get_torsavia_signal_handler_fn>(plugin, nameof(get_torsavia_signal_handler));
            get_torsavia_proc_handler = GetExport<get_torsavia_proc_handler_fn>(plugin, nameof(get_torsavia_proc_handler));
            _obs_ui_run_task = GetExport<_obs_ui_run_task_fn>(plugin, nameof(_obs_ui_run_task));
            load_module = GetExport<load_module_fn>(plugin, nameof(load_module));
            _calldata_get_string = GetExport<_calldata_get_string_fn>(plugin, nameof(_calldata_get_string));
            _calldata_set_string = GetExport<_calldata_set_string_fn>(plugin, nameof(_calldata_set_string));
            set_webserver_port = GetExport<set_webserver_port_fn>(plugin, nameof(set_webserver_port));
            enum_load_plugins = GetExport<enum_load_plugins_fn>(plugin, nameof(enum_load_plugins));
            add_source_to_current_scene = GetExport<add_source_to_current_scene_fn>(plugin, nameof(add_source_to_current_scene));

            // The native side of the user info follows the login messages: UserLoginSuccess and
            // UserLogoutSuccess from the login service, UserUpdateSuccess from IUserConfig.UpdateUser.
            messageBus.Subscre<UserLoginSuccess>(OnUserLoginSuccess);
            messageBus.Subscre<UserUpdateSuccess>(OnUserUpdateSuccess);
            messageBus.Subscre<UserLogoutSuccess>(OnUserLogoutSuccess);
            // Subscriptions are made first and the current state is pushed next, so a login
            // restored before this point still reaches the plug-in.
            if (userInfo.IsLogin)
            {
                UpdateUserInfo();
                PublishUserLogin();
            }

            // These are registered after the user info is built, so the plug-in's first request
            // can already find a logged-in user.
            set_get_user_info_callback?.Invoke(this.get_user_info_callback);
            set_request_login_callback?.Invoke(this.request_login_callback);
            set_request_payment_callback?.Invoke(this.request_payment_callback);

            if (get_torsavia_signal_handler != null)
            {
                IntPtr signalHandler = get_torsavia_signal_handler.Invoke();
                // A zero handler leaves both signals unconnected.
                if (signalHandler != IntPtr.Zero)
                {
                    show_main_window_signal.Connect(signalHandler, "show_main_window", this.show_main_window_callback, IntPtr.Zero);
                    plugin_authoriy_failed_signal.Connect(signalHandler, "plugin_authority_failed", this.plugin_authority_failed_signal_callback, IntPtr.Zero);
                }
            }

            obs_frontend_add_event_callback?.Invoke(this.obs_frontend_event_callback, IntPtr.Zero);
        }

        /// <summary>
        /// Returns the handle of a module loaded in this process, or IntPtr.Zero when it cannot be
        /// loaded.
        /// </summary>
        private IntPtr LoadNativeModule(string name)
        {
            if (NativeLibrary.TryLoad(name, out IntPtr handle))
            {
                return handle;
            }
            logger.Error("Load native module failed: " + name);
            return IntPtr.Zero;
        }

        /// <summary>
        /// The export as a delegate, or null when the module or the export is absent.
        /// </summary>
        private static T GetExport<T>(IntPtr module, string name) where T : Delegate
        {
            // The zero check comes first because TryGetExport throws on a zero handle.
            if (module != IntPtr.Zero && NativeLibrary.TryGetExport(module, name, out IntPtr address))
            {
                // T must match the native signature of the export exactly; the pointer is not
                // checked.
                return Marshal.GetDelegateForFunctionPointer<T>(address);
            }
            return null;
        }

        void OnUserLoginSuccess(UserLoginSuccess message)
        {
            // A login always rebuilds the info and announces it, even when the fields are
            // unchanged.
            UpdateUserInfo();
            PublishUserLogin();
        }

        void OnUserUpdateSuccess(UserUpdateSuccess message)
        {
            // The comparison below reads the strings the plug-in currently holds. If the stored
            // nick is "a" and the new one is "b", the info is rebuilt and a change is published.
            lock (user_info_lock)
            {
                // Only a logged-in user whose id, name or phone differs from what the plug-in holds
                // counts as a change; the login itself is announced by OnUserLoginSuccess.
                if (!userInfo.IsLogin || user_info_ptr == IntPtr.Zero
                    || (Marshal.PtrToStringUTF8(user_id) == (userInfo.Id ?? string.Empty)
                        && Marshal.PtrToStringUTF8(user_name) == (userInfo.NickName ?? string.Empty)
                        && Marshal.PtrToStringUTF8(phone_number) == (userInfo.Phone ?? string.Empty)))
                {
                    return;
                }
                UpdateUserInfo();
            }
            // Runs after the lock is released.
            PublishUserInfoChanged();
        }

        void OnUserLogoutSuccess(UserLogoutSuccess message)
        {
            // The info is freed before the logout is published, so the plug-in finds IntPtr.Zero
            // from then on.
            CleanUserInfo();
            PublishUserLogout();
        }

        /// <summary>
        /// Rebuilds user_info from IUserConfig as UTF-8 strings in native memory and points
        /// user_info_ptr at a native copy of it.
        /// </summary>
        private void UpdateUserInfo()
        {
            lock (user_info_lock)
            {
                // The previous blocks are released before new ones are allocated, so repeated
                // logins do not accumulate native memory.
                CleanUserInfo();
                user_id = AllocNativeString(userInfo.Id);
                user_name = AllocNativeString(userInfo.NickName);
                phone_number = AllocNativeString(userInfo.Phone);
                user_info = new user_info_t
                {
                    user_id = user_id,
                    user_name = user_name,
                    phone_number = phone_number,
                };
                // The native copy holds the same string pointers as user_info. fDeleteOld is false
                // because the block is fresh.
                IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf<user_info_t>());
                Marshal.StructureToPtr(user_info, ptr, false);
                // The pointer is published last, once the block is fully written.
                user_info_ptr = ptr;
            }
        }

        private IntPtr AllocNativeString(string str)
        {
            byte[] buf = string_to_bytes(str);
            IntPtr ptr = Marshal.AllocHGlobal(buf.Length);
            // Exactly buf.Length bytes are copied, so any terminating zero must already be in buf.
            Marshal.Copy(buf, 0, ptr, buf.Length);
            return ptr;
        }

        /// <summary>
        /// Frees the native user info. user_info_ptr is cleared first, so get_user_info hands out
        /// IntPtr.Zero rather than freed memory.
        /// </summary>
        private void CleanUserInfo()
        {
            lock (user_info_lock)
            {
                IntPtr ptr = user_info_ptr;
                user_info_ptr = IntPtr.Zero;
                // FreeHGlobal does nothing with IntPtr.Zero, so cleaning twice, or before anything
                // was allocated, is harmless.
                Marshal.FreeHGlobal(ptr);
                Marshal.FreeHGlobal(user_id);
                Marshal.FreeHGlobal(user_name);
                Marshal.FreeHGlobal(phone_number);
                user_id = IntPtr.Zero;
                user_name = IntPtr.Zero;
                phone_number = IntPtr.Zero;
                user_info = new user_info_t();
            }
        }
    }
}
