/*
 * Connects the host application to a running OBS process through native entry points held in
 * static delegate fields, in both directions. Native code calls in through managed callbacks for
 * user info, login and payment requests, the show-main-window and plugin-authority-failed signals,
 * and frontend events. Each callback turns its call into a message published on the message bus
 * from a thread-pool task, so the native caller returns quickly. Outgoing calls fill a calldata
 * block and pass it to proc_handler_call on the handler from get_torsavia_proc_handler, or query
 * modules, active sources, version, video info and the main window handle. Most methods return
 * early or fall back when a delegate they need is still null.
 */
using Calabash.Common;
using torsavia.Common;
using System;
using System.Runtime.InteropServices;
using System.IO;
using OBS;
using static OBS.libobs;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using System.Windows;
using System.Threading.Tasks;

namespace torsavia.Service
{
    /// <summary>
    /// 封装了对于浏览器源的操作
    /// </summary>
    [Inject(LifetimeType.Singleton, null)]
    public partial class TorsaViaHelper : Abstract.ITorsaViaHelper, IDisposable
    {
        /// <summary>
        /// Members take implicit values from 0 in declaration order, so this order must match the
        /// native event numbering that obs_event_callback receives; inserting or reordering a
        /// member shifts every later value.
        /// </summary>
        public enum obs_frontend_event
        {
            OBS_FRONTEND_EVENT_STREAMING_STARTING,
            OBS_FRONTEND_EVENT_STREAMING_STARTED,
            OBS_FRONTEND_EVENT_STREAMING_STOPPING,
            OBS_FRONTEND_EVENT_STREAMING_STOPPED,
            OBS_FRONTEND_EVENT_RECORDING_STARTING,
            OBS_FRONTEND_EVENT_RECORDING_STARTED,
            OBS_FRONTEND_EVENT_RECORDING_STOPPING,
            OBS_FRONTEND_EVENT_RECORDING_STOPPED,
            OBS_FRONTEND_EVENT_SCENE_CHANGED,
            OBS_FRONTEND_EVENT_SCENE_LIST_CHANGED,
            OBS_FRONTEND_EVENT_TRANSITION_CHANGED,
            OBS_FRONTEND_EVENT_TRANSITION_STOPPED,
            OBS_FRONTEND_EVENT_TRANSITION_LIST_CHANGED,
            OBS_FRONTEND_EVENT_SCENE_COLLECTION_CHANGED,
            OBS_FRONTEND_EVENT_SCENE_COLLECTION_LIST_CHANGED,
            OBS_FRONTEND_EVENT_PROFILE_CHANGED,
            OBS_FRONTEND_EVENT_PROFILE_LIST_CHANGED,
            OBS_FRONTEND_EVENT_EXIT,
            OBS_FRONTEND_EVENT_REPLAY_BUFFER_STARTING,
            OBS_FRONTEND_EVENT_REPLAY_BUFFER_STARTED,
            OBS_FRONTEND_EVENT_REPLAY_BUFFER_STOPPING,
            OBS_FRONTEND_EVENT_REPLAY_BUFFER_STOPPED,
            OBS_FRONTEND_EVENT_STUDIO_MODE_ENABLED,
            OBS_FRONTEND_EVENT_STUDIO_MODE_DISABLED,
            OBS_FRONTEND_EVENT_PREVIEW_SCENE_CHANGED,
            OBS_FRONTEND_EVENT_SCENE_COLLECTION_CLEANUP,
            OBS_FRONTEND_EVENT_FINISHED_LOADING,
            OBS_FRONTEND_EVENT_RECORDING_PAUSED,
            OBS_FRONTEND_EVENT_RECORDING_UNPAUSED,
            OBS_FRONTEND_EVENT_TRANSITION_DURATION_CHANGED,
            OBS_FRONTEND_EVENT_REPLAY_BUFFER_SAVED,
            OBS_FRONTEND_EVENT_VIRTUALCAM_STARTED,
            OBS_FRONTEND_EVENT_VIRTUALCAM_STOPPED,
            OBS_FRONTEND_EVENT_TBAR_VALUE_CHANGED,
        };
        readonly ILogger logger;
        readonly IMessageBus messageBus;
        readonly Abstract.IMessageBoxHelper messageBoxHelper;
        readonly Abstract.IUserConfig userInfo;
        readonly IAppConfigure appConfigure;
        /// <summary>
        /// Source enumeration callback; the bool return is marshaled as one byte (I1), the size of
        /// a C bool. The lambda in GetActiveSources returns true for each source it receives.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool obs_enum_scenes_callback_handler(IntPtr param, IntPtr source);
        /// <summary>
        /// Task type run by _obs_ui_run_task; it receives the data pointer passed alongside it,
        /// which LoadModule sets to IntPtr.Zero.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void ui_task_handler_t(IntPtr data);
        public event EventHandler<Abstract.ITorsaViaHelper.PluginAuthorityFailedEventArgs> PluginAuthorityFailed;

        /// <summary>
        /// Native setter that registers a managed callback for user info; static, so the pointer is
        /// shared by every instance.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool set_get_user_info_callback_fn(get_user_info_callback_handler handler);
        static set_get_user_info_callback_fn set_get_user_info_callback;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool set_request_login_callback_fn(request_login_callback_handler handler);
        static set_request_login_callback_fn set_request_login_callback;


        /// <summary>
        /// Registers request_payment_callback_handler; the one-byte bool return follows the same I1
        /// rule as the other setters.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool set_request_payment_callback_fn(request_payment_callback_handler handler);

        /// <summary>
        /// Returns a raw pointer; the handler bound to it is get_user_info, which hands back
        /// user_info_ptr.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate nint get_user_info_callback_handler();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void request_login_callback_handler();

        /// <summary>
        /// Both strings arrive from native code as UTF-8 and are converted by the custom marshaler
        /// before request_payment runs.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void request_payment_callback_handler([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(libobs.UTF8StringMarshaler))] string pluginid, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(libobs.UTF8StringMarshaler))] string source_id, Int64 functional_id);
        static set_request_payment_callback_fn set_request_payment_callback;
        
        /// <summary>
        /// Getter for a native signal handler; a zero result means none is available.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate nint get_torsavia_signal_handler_fn();
        static get_torsavia_signal_handler_fn get_torsavia_signal_handler;

        /// <summary>
        /// Getter for the proc handler that the Publish methods and StartupPluginConsole pass to
        /// proc_handler_call; each of them returns early when this gives IntPtr.Zero.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate nint get_torsavia_proc_handler_fn();
        static get_torsavia_proc_handler_fn get_torsavia_proc_handler;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate nint get_torsavia_store_module_handler_fn();

        /// <summary>
        /// Runs a handler with its data pointer; LoadModule uses it so that load_module executes
        /// inside the task it hands over.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void _obs_ui_run_task_fn(ui_task_handler_t handler, IntPtr data);
        static _obs_ui_run_task_fn _obs_ui_run_task;

        /// <summary>
        /// Loads a module given a plugin id and module name, both passed to native code as UTF-8.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate bool load_module_fn([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(libobs.UTF8StringMarshaler))] string plugin_id, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(libobs.UTF8StringMarshaler))] string module_name);
        static load_module_fn load_module;

        /// <summary>
        /// Reads a named string argument out of a calldata block; plugin_authority_failed_callback
        /// uses it for "plugin_id" and "source_id".
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(libobs.UTF8StringMarshaler))]
        delegate string _calldata_get_string_fn(IntPtr data, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(libobs.UTF8StringMarshaler))] string name);
        static _calldata_get_string_fn _calldata_get_string;

        /// <summary>
        /// Stores a named UTF-8 string into a calldata block; StartupPluginConsole uses it for
        /// "module_name".
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(libobs.UTF8StringMarshaler))]
        delegate string _calldata_set_string_fn(IntPtr data, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(libobs.UTF8StringMarshaler))] string name, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(libobs.UTF8StringMarshaler))] string str);
        static _calldata_set_string_fn _calldata_set_string;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(libobs.UTF8StringMarshaler))]
        delegate string obs_source_get_id_fn(IntPtr source);
        static obs_source_get_id_fn obs_source_get_id;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(libobs.UTF8StringMarshaler))]
        delegate string obs_source_get_name_fn(IntPtr source);
        static obs_source_get_name_fn obs_source_get_name;

        /// <summary>
        /// Reports whether a source is active; GetActiveSources keeps only the sources for which
        /// this returns true.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool obs_source_active_fn(IntPtr source);
        static obs_source_active_fn obs_source_active;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr obs_scene_from_source_fn(IntPtr source);
        static obs_scene_from_source_fn obs_scene_from_source;

        /// <summary>
        /// Visits every source and passes each pointer to the callback together with param.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void obs_enum_all_sources_fn(obs_enum_scenes_callback_handler callback, IntPtr param);
        static obs_enum_all_sources_fn obs_enum_all_sources;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void obs_enum_scenes_fn(obs_enum_scenes_callback_handler callback, IntPtr param);
        static obs_enum_scenes_fn obs_enum_scenes;

        /// <summary>
        /// Returns the binary path of a module pointer; the fallback in GetLoadedModules derives
        /// module names from this path.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(libobs.UTF8StringMarshaler))]
        delegate string obs_get_module_binary_path_fn(IntPtr module);
        static obs_get_module_binary_path_fn obs_get_module_binary_path;
        /// <summary>
        /// This attribute applies to the callback delegate declared after the blank line.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]

        delegate void obs_enum_modules_callback_handler(IntPtr param, IntPtr module);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void obs_enum_modules_fn(obs_enum_modules_callback_handler callback, IntPtr param);
        static obs_enum_modules_fn obs_enum_modules;
        /// <summary>
        /// The main-window getter is only checked for null in GetOBSWindowHandler; the handle
        /// getter below is the one that is invoked.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate nint obs_frontend_get_main_window_fn();
        static obs_frontend_get_main_window_fn obs_frontend_get_main_window;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate nint obs_frontend_get_main_window_handle_fn();
        static obs_frontend_get_main_window_handle_fn obs_frontend_get_main_window_handle;

        /// <summary>
        /// Signature of the frontend event callback; the event arrives as a value of the enum
        /// above.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void obs_frontend_event_cb(obs_frontend_event _event, nint data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void obs_frontend_add_event_callback_fn(obs_frontend_event_cb callback, nint data);
        static obs_frontend_add_event_callback_fn obs_frontend_add_event_callback;

        /// <summary>
        /// Sets the port of a native web server; SetServerPort supplies appConfigure.HttpPort.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool set_webserver_port_fn(int port);
        static set_webserver_port_fn set_webserver_port;

        /// <summary>
        /// Passes each loaded plugin id, as UTF-8, to the callback; GetLoadedModules prefers this
        /// to scanning module paths.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void enum_load_plugin_callback_handler([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(libobs.UTF8StringMarshaler))] string plugin_id, nint data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void enum_load_plugins_fn(enum_load_plugin_callback_handler cb, nint data);
        static enum_load_plugins_fn enum_load_plugins;

        /// <summary>
        /// Adds a source, identified by a plugin id string, to the current scene.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void add_source_to_current_scene_fn([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(libobs.UTF8StringMarshaler))] string plugin_id);
        static add_source_to_current_scene_fn add_source_to_current_scene;
        /// <summary>
        /// Three raw pointers laid out in declaration order (the default for a C# struct), matching
        /// a native struct that get_user_info exposes through user_info_ptr.
        /// </summary>
        public struct user_info_t
        {
            public IntPtr user_id;
            public IntPtr user_name;
            public IntPtr phone_number;
        };

        /// <summary>
        /// Delegates handed to native code must stay referenced for as long as native code may call
        /// them; holding them in instance fields keeps them alive for this object's lifetime.
        /// </summary>
        get_user_info_callback_handler get_user_info_callback;
        request_login_callback_handler request_login_callback;
        request_payment_callback_handler request_payment_callback;
        /// <summary>
        /// Pointer returned to native callers by get_user_info; IntPtr.Zero until something assigns
        /// it.
        /// </summary>
        nint user_info_ptr = IntPtr.Zero;
        user_info_t user_info;
        /// <summary>
        /// Unmanaged pointers for the user fields; Dispose releases user data through
        /// CleanUserInfo.
        /// </summary>
        IntPtr user_id = IntPtr.Zero;
        IntPtr user_name = IntPtr.Zero;
        IntPtr phone_number = IntPtr.Zero;
        /// <summary>
        /// Signal objects for showing the main window and for plugin authority failures, kept for
        /// the object's lifetime.
        /// </summary>
        readonly OBSSignal show_main_window_signal;
        readonly OBSSignal plugin_authoriy_failed_signal;
        signal_callback_t plugin_authority_failed_signal_callback;
        signal_callback_t show_main_window_callback;
        obs_frontend_event_cb obs_frontend_event_callback;
        /// <summary>
        /// Cached OBS version; 0 means it has not been read yet, so GetOBSVersion queries again.
        /// </summary>
        int obsVersion;

        /// <summary>
        /// Gate counters for request_login and request_payment: 0 means idle, and they are read and
        /// changed only through Interlocked.
        /// </summary>
        long request_login_count;
        long request_payment_count;
        /// <summary>
        /// Binds every callback field before calling Initialize, so the delegates exist by the time
        /// initialization may hand them to native code.
        /// </summary>
        public TorsaViaHelper(ILoggerProvider loggerProvider, IMessageBus messageBus, Abstract.IMessageBoxHelper messageBoxHelper
            , Abstract.IUserConfig userInfo, IAppConfigure appConfigure)
        {
            logger = loggerProvider.GetLogger("TorsaViaHelper");
            this.messageBus = messageBus;
            this.messageBoxHelper = messageBoxHelper;
            this.userInfo = userInfo;
            this.appConfigure = appConfigure;
            this.show_main_window_signal = new OBSSignal();
            this.plugin_authoriy_failed_signal = new OBSSignal();
            this.get_user_info_callback = this.get_user_info;
            this.request_login_callback = this.request_login;
            this.request_payment_callback = this.request_payment;
            this.plugin_authority_failed_signal_callback = this.plugin_authority_failed_callback;
            this.show_main_window_callback = this.show_main_window;
            this.obs_frontend_event_callback = this.obs_event_callback;
            Initialize();
        }

        /// <summary>
        /// Only the exit event is handled; all others are ignored. OBSExit is published from a
        /// thread-pool task so the native callback returns without waiting for subscribers.
        /// </summary>
        private void obs_event_callback(obs_frontend_event _event, nint data)
        {
            if (_event == obs_frontend_event.OBS_FRONTEND_EVENT_EXIT)
            {
                Task.Run(() =>
                {
                    messageBus.Publish(new OBSExit());

                });
            }
        }
        /// <summary>
        /// Signal callback; ignores both pointers and publishes CreateMainWindow from a thread-pool
        /// task.
        /// </summary>
        private void show_main_window(IntPtr data, IntPtr calldata)
        {
            Task.Run(() =>
            {
                messageBus.Publish(new CreateMainWindow());
            });
        }
        /// <summary>
        /// Native callers read user info through this pointer, so its value is whatever
        /// user_info_ptr holds at call time, including IntPtr.Zero.
        /// </summary>
        IntPtr get_user_info()
        {
            return user_info_ptr;
        }

        /// <summary>
        /// Collapses overlapping payment requests into one. The task returns if the counter is
        /// already above 0, then increments it and proceeds only when the result is exactly 1.
        /// Dispatcher.Invoke then runs synchronously on the UI thread, queues publication of
        /// CreateChargeWindow, and resets the counter to 0 so a later request can pass. The
        /// functional id is sent as its decimal text, so 42 becomes "42". source_id is taken but
        /// not forwarded.
        /// </summary>
        void request_payment(string _pluginid, string _source_id, Int64 _functional_id)
        {
            string pluginid = _pluginid.Clone() as string;
            string source_id = _source_id.Clone() as string;
            Int64 functional_id = _functional_id;
            Task.Run(() =>
            {
                if (Interlocked.Read(ref this.request_payment_count) > 0)
                {
                    return;
                }
                Interlocked.Increment(ref this.request_payment_count);
                if (Interlocked.Read(ref this.request_payment_count) != 1)
                {
                    return;
                }

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Task.Run(() =>
                    {
                        messageBus.Publish(new CreateChargeWindow(pluginid, functional_id.ToString()));
                    });
                    Interlocked.Exchange(ref this.request_payment_count, 0);
                }));
            });
        }
        /// <summary>
        /// Uses the same gate as request_payment. On the UI thread it either shows an "already
        /// logged in" message box or publishes CreateLoginWindow from a thread-pool task, then
        /// resets the counter to 0. A request that arrives while the counter is 1 is dropped, not
        /// queued.
        /// </summary>
        void request_login()
        {
            Task.Run(() =>
            {
                if (Interlocked.Read(ref this.request_login_count) > 0)
                {
                    return;
                }
                if (Interlocked.Increment(ref this.request_login_count) > 1)
                {
                    return;
                }

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (userInfo.IsLogin)
                    {
                        messageBoxHelper.ShowMessage(null, "账户已登录", "提示");
                    }
                    else
                    {
                        Task.Run(() =>
                        {
                            messageBus.Publish(new CreateLoginWindow());
                        });
                    }
                    Interlocked.Exchange(ref this.request_login_count, 0);
                }));
            });
        }
        /// <summary>
        /// Reads plugin_id and source_id as strings. function_id is copied as 8 raw bytes into a
        /// temporary unmanaged buffer, read back as an Int64, and the buffer is freed at once.
        /// source_id is only logged; the published PluginAuthorityFailed message carries plugin_id
        /// and the id's decimal text.
        /// </summary>
        void plugin_authority_failed_callback(nint data, nint calldata)
        {
            string plugin_id = _calldata_get_string.Invoke(calldata, "plugin_id");
            string source_id = _calldata_get_string.Invoke(calldata, "source_id");
            Int32 size = Marshal.SizeOf<Int64>();
            IntPtr buf = Marshal.AllocHGlobal(size);
            calldata_get_data(calldata, "function_id", buf, size);
            Int64 functional_id = Marshal.PtrToStructure<Int64>(buf);
            Marshal.FreeHGlobal(buf);
            logger.Debug(String.Format("plugin_authority_failed_callback source_id:{0} plugin_id:{1} function_id:{2}", source_id, plugin_id, functional_id));
            Task.Run(() =>
            {
                messageBus.Publish(new PluginAuthorityFailed(plugin_id, functional_id.ToString()));
            });
        }

        /// <summary>
        /// Only user data is released here; the static delegate fields and the callback fields stay
        /// as they are.
        /// </summary>
        public void Dispose()
        {
            CleanUserInfo();
        }

        /// <summary>
        /// Builds a UTF-8 buffer with one extra trailing zero byte for C callers. Null or empty
        /// input gives the one-byte array [0]. "ab" gives [0x61, 0x62, 0]; "中" takes 3 UTF-8 bytes,
        /// so the buffer is 4 long.
        /// </summary>
        private byte[] string_to_bytes(string str)
        {
            // 注意点: byte[]数组必须以0结束
            // (在c++中, 每一个字符串的结尾自动添加一个0, c#不清楚, 所以还是自己添加上保险一点)

            if (string.IsNullOrEmpty(str))
                str = "";

            int len = System.Text.Encoding.UTF8.GetByteCount(str);
            byte[] buf = new byte[len + 1];

            System.Text.Encoding.UTF8.GetBytes(str, 0, str.Length, buf, 0);
            buf[len] = 0;
            return buf;
        }

        /// <summary>
        /// Returns at once when the proc handler getter is null; all other work, including the
        /// getter call, happens on a thread-pool task.
        /// </summary>
        public void PublishUserLogin()
        {
            if(get_torsavia_proc_handler == null)
            {
                return;
            }
            Task.Run(() =>
            {
                IntPtr signalHandler = IntPtr.Zero;
                // Waits 500 ms before notifying plugins of login. Any failure during the call is
                // logged, not passed to the caller.
                Thread.Sleep(500);
                try
                {
                    signalHandler = get_torsavia_proc_handler.Invoke();
                    if (signalHandler == IntPtr.Zero)
                    {
                        return;
                    }
                    // The calldata written here is a default struct with all fields zero, so the
                    // proc receives no arguments; the buffer is freed after proc_handler_call
                    // returns.
                    IntPtr calldataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<calldata>());
                    Marshal.StructureToPtr(new calldata(), calldataPtr, false);
                    proc_handler_call(signalHandler, "plugin_user_login", calldataPtr);
                    Marshal.FreeHGlobal(calldataPtr);
                }
                catch (Exception e)
                {
                    logger.Error("PublishUserLogin Exception:" + e.Message);
                }
            });
        }
        /// <summary>
        /// Mirrors PublishUserLogin but calls "plugin_user_logout".
        /// </summary>
        public void PublishUserLogout()
        {
            if (get_torsavia_proc_handler == null)
            {
                return;
            }
            Task.Run(() =>
            {
                IntPtr signalHandler = IntPtr.Zero;
                // Same 500 ms delay and empty calldata as login. Exceptions are logged.
                Thread.Sleep(500);
                try
                {
                    signalHandler = get_torsavia_proc_handler.Invoke();
                    if (signalHandler == IntPtr.Zero)
                    {
                        return;
                    }
                    IntPtr calldataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<calldata>());
                    Marshal.StructureToPtr(new calldata(), calldataPtr, false);
                    proc_handler_call(signalHandler, "plugin_user_logout", calldataPtr);
                    Marshal.FreeHGlobal(calldataPtr);
                }
                catch (Exception e)
                {
                    logger.Error("PublishUserLogout Exception:" + e.Message);
                }
            });
        }

        /// <summary>
        /// Same pattern as login and logout but without the 500 ms delay; calls
        /// "plugin_user_info_change" with empty calldata.
        /// </summary>
        public void PublishUserInfoChanged()
        {
            if (get_torsavia_proc_handler == null)
            {
                return;
            }
            Task.Run(() =>
            {
                IntPtr signalHandler = IntPtr.Zero;
                try
                {
                    signalHandler = get_torsavia_proc_handler.Invoke();
                    if (signalHandler == IntPtr.Zero)
                    {
                        return;
                    }
                    IntPtr calldataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<calldata>());
                    Marshal.StructureToPtr(new calldata(), calldataPtr, false);
                    proc_handler_call(signalHandler, "plugin_user_info_change", calldataPtr);
                    Marshal.FreeHGlobal(calldataPtr);
                }
                catch (Exception e)
                {
                    logger.Error("PublishUserInfoChanged Exception:" + e.Message);
                }
            });
        }
        public void PublishUserAuthorityChanged()
        {
            if (get_torsavia_proc_handler == null)
            {
                return;
            }
            // Runs with no delay and empty calldata. Exceptions are logged.
            Task.Run(() =>
            {
                IntPtr signalHandler = IntPtr.Zero;
                try
                {
                    signalHandler = get_torsavia_proc_handler.Invoke();
                    if (signalHandler == IntPtr.Zero)
                    {
                        return;
                    }
                    IntPtr calldataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<calldata>());
                    Marshal.StructureToPtr(new calldata(), calldataPtr, false);
                    proc_handler_call(signalHandler, "plugin_user_authority_change", calldataPtr);
                    Marshal.FreeHGlobal(calldataPtr);
                }
                catch (Exception e)
                {
                    logger.Error("PublishUserAuthorityChanged Exception:" + e.Message);
                }
            });
        }

        /// <summary>
        /// Does nothing unless both _obs_ui_run_task and load_module are set. The module is loaded
        /// inside the handed-over task first, and only then is its console started on a thread pool
        /// with the window shown. StartupPluginConsole is synchronous, so Task.Run keeps it off the
        /// task that did the loading.
        /// </summary>
        public void LoadModule(string plugin_id, string module_name)
        {
            if (_obs_ui_run_task == null)
            {
                return;
            }

            if (load_module == null)
            {
                return;
            }

            _obs_ui_run_task.Invoke((x) =>
            {
                load_module.Invoke(plugin_id, module_name);
                Task.Run(() =>
                {
                    StartupPluginConsole(plugin_id, true);
                });
            }, IntPtr.Zero);
        }

        /// <summary>
        /// When enum_load_plugins exists, its plugin ids are returned as-is, with no path filter.
        /// Otherwise module pointers are collected first and their paths queried in a second pass.
        /// An exception clears both lists, so the caller gets an empty list, never a partial one.
        /// </summary>
        public IEnumerable<string> GetLoadedModules()
        {
            List<nint> loadedModules = new List<nint>();
            List<string> loadedModuleNames = new List<string>();
            if (enum_load_plugins != null)
            {
                enum_load_plugins.Invoke((string plugin_id, nint data) =>
                {
                    loadedModuleNames.Add(plugin_id);
                }, IntPtr.Zero);
                return loadedModuleNames;
            }
            // The fallback keeps only modules whose binary path contains the per-user AppData
            // "torsavia" folder. Both sides are lowercased, so the match ignores case.
            string pluginSavePath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "torsavia").ToLower();
            if (obs_enum_modules != null && obs_get_module_binary_path != null)
            {
                try
                {
                    obs_enum_modules.Invoke((param, module) =>
                    {
                        loadedModules.Add(module);
                    }, IntPtr.Zero);

                    loadedModules.ForEach(module =>
                    {
                        string path = obs_get_module_binary_path.Invoke(module);
                        if (!string.IsNullOrEmpty(path))
                        {
                            // Slashes become backslashes first, so the folder check also
                            // matches paths written with forward slashes.
                            path = path.ToLower().Replace("/", "\\");
                            if (path.Contains(pluginSavePath))
                            {
                                // Derives the module name from the file name without its
                                // extension. For example, "c:\...\torsavia\plugins\foo.dll" gives
                                // "foo".
                                int nameStartIndex = path.LastIndexOf("\\") + 1;
                                int nameEndIndex = path.LastIndexOf(".");
                                string module_name = path.Substring(nameStartIndex, nameEndIndex - nameStartIndex);
                                loadedModuleNames.Add(module_name);
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    string message = "GetLoadedModules Exception:" + e.Message;
                    logger.Error(message);
                    loadedModules.Clear();
                    loadedModuleNames.Clear();
                }
            }

            return loadedModuleNames;
        }

        /// <summary>
        /// Collects every source pointer first, then keeps active ones, keyed by source id with the
        /// name as value. Because the key is the id, a second active source with the same id makes
        /// Add throw; the catch logs it, and the dictionary is returned holding the entries added
        /// before that point.
        /// </summary>
        public IDictionary<string, string> GetActiveSources()
        {
            Dictionary<string, string> sourcesDict = new Dictionary<string, string>();
            List<nint> sources = new List<nint>();
            if (obs_enum_all_sources != null && obs_source_get_id != null && obs_source_get_name != null)
            {
                try
                {
                    obs_enum_all_sources.Invoke((data, source) =>
                    {
                        sources.Add(source);
                        return true;
                    }, IntPtr.Zero);

                    sources.ForEach(source =>
                    {
                        if (obs_source_active.Invoke(source))
                        {
                            string id = obs_source_get_id.Invoke(source);
                            string name = obs_source_get_name.Invoke(source);
                            sourcesDict.Add(id, name);
                        }
                    });
                }
                catch (Exception e)
                {
                    string message = "GetActiveSources Exception:" + e.Message;
                    logger.Error(message);
                    sources.Clear();
                }
            }

            return sourcesDict;
        }
        /// <summary>
        /// Reads the version once and caches it. A failed read, or a read that gives 0, leaves
        /// obsVersion at 0, so the next call tries again. On failure the method returns 0.
        /// </summary>
        public int GetOBSVersion()
        {
            try
            {
                if (obsVersion == 0)
                {
                    Int32 _version = (int)OBS.libobs.obs_get_version();
                    obsVersion = _version;
                }
            }
            catch (Exception e)
            {
                string message = "GetOBSVersion Exception:" + e.Message;
                logger.Error(message);
            }
            return obsVersion;
        }
        /// <summary>
        /// Returns IntPtr.Zero unless both window getters are set; only the handle getter is
        /// invoked.
        /// </summary>
        public nint GetOBSWindowHandler()
        {
            if (obs_frontend_get_main_window != null
                && obs_frontend_get_main_window_handle != null)
            {
                return obs_frontend_get_main_window_handle.Invoke();
            }
            return IntPtr.Zero;
        }
        /// <summary>
        /// Reads the port on the calling thread and makes the native call on a thread pool; the
        /// bool result is not checked. Does nothing when the setter is null.
        /// </summary>
        public void SetServerPort()
        {
            if (set_webserver_port != null)
            {
                var port = appConfigure.HttpPort;
                Task.Run(() =>
                {
                    set_webserver_port.Invoke(port);
                });
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread and is a no-op when the native entry point is
        /// null.
        /// </summary>
        public void AddSourceToCurrentScene(string source_id)
        {
            if (add_source_to_current_scene == null)
            {
                return;
            }
            add_source_to_current_scene.Invoke(source_id);
        }

        /// <summary>
        /// Synchronous. The proc handler getter runs before the try block, so an exception from it
        /// reaches the caller; failures inside the try are only logged. The arguments sent are
        /// "module_name", set to plugin_id, and "show_window", a single byte that is 1 for true and
        /// 0 for false.
        /// </summary>
        public void StartupPluginConsole(string plugin_id, bool show_indow)
        {
            if (get_torsavia_proc_handler == null)
            {
                return;
            }

            IntPtr signalhandler = get_torsavia_proc_handler.Invoke();
            if (signalhandler == IntPtr.Zero)
            {
                return;
            }

            try
            {
                logger.Debug("启动插件命令行");
                // Starting from a zeroed, non-fixed calldata lets the set calls allocate their own
                // argument stack, which is released with bfree after the call.
                calldata calldata = new calldata();
                calldata.stack = IntPtr.Zero;
                calldata.size = IntPtr.Zero;
                calldata.capacity = IntPtr.Zero;
                calldata._fixed = false;
                IntPtr calldataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<calldata>());
                Marshal.StructureToPtr(calldata, calldataPtr, false);
                IntPtr ctrl_ptr = Marshal.AllocHGlobal(Marshal.SizeOf<byte>());
                Marshal.WriteByte(ctrl_ptr, Convert.ToByte(show_indow));
                _calldata_set_string.Invoke(calldataPtr, "module_name", plugin_id);
                calldata_set_data(calldataPtr, "show_window", ctrl_ptr, Marshal.SizeOf<byte>());
                proc_handler_call(signalhandler, "plugin_module_require_start_console", calldataPtr);
                // Both buffers, and the stack that setting the values allocated (calldata_free),
                // are freed only after proc_handler_call returns, so the handler must copy
                // anything it keeps.
                bfree(Marshal.PtrToStructure<calldata>(calldataPtr).stack);
                Marshal.FreeHGlobal(ctrl_ptr);
                Marshal.FreeHGlobal(calldataPtr);
            }
            catch (Exception e)
            {
                logger.Error("启动插件命令行异常：" + e.Message);
            }


        }

        /// <summary>
        /// Every out value is zeroed before the query, so callers see zeros when it returns false.
        /// The frame rate is the ratio fps_num / fps_den; for example 30000 / 1001 is about 29.97
        /// fps.
        /// </summary>
        public bool GetOBSVideoInfo(out uint base_width, out uint base_height, out uint output_width, out uint output_height, out uint fps_num, out uint fps_den)
        {
            base_width = 0;
            base_height = 0;
            output_width = 0;
            output_height = 0;
            fps_num = 0;
            fps_den = 0;
            obs_video_info info = new obs_video_info();
            var ret = OBS.libobs.obs_get_video_info(ref info);
            if (ret)
            {
                base_width = info.base_width;
                base_height = info.base_height;
                output_width = info.output_width;
                output_height = info.output_height;
                fps_num = info.fps_num;
                fps_den = info.fps_den;

            }

            return ret;
        }
    }
}
