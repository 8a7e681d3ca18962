/*
 * Holds delegate fields for native OBS entry points, along with the delegate signatures they use.
 * The fields are internal and are not assigned here. OBSHelper calls through them for
 * initialisation, config access, profile paths and UI-thread tasks. Strings cross the boundary
 * through a custom UTF-8 marshaler. Boolean returns are marshalled as one byte.
 */
using Calabash.Common;
using System;
using System.Runtime.InteropServices;

namespace torsavia.Service
{
    [Inject(LifetimeType.Singleton)]
    public class OBSContext
    {
        /// <summary>
        /// Entry points for lifecycle, window visibility, saving the project, and registering the
        /// init callback.
        /// </summary>
        internal _obs_ready_fn _obs_ready;
        internal _obs_show_fn _obs_show;
        internal _obs_hide_fn _obs_hide;
        internal _obs_save_project_fn _obs_save_project;
        internal _eca_set_obs_init_handler_fn _eca_set_obs_init_handler;

        /// <summary>
        /// Entry points for config handles, profile management, video reset, running work on the
        /// OBS UI thread, and registering a settings-changed callback.
        /// </summary>
        internal _obs_get_profile_config_fn _obs_get_profile_config;
        internal _obs_get_global_config_fn _obs_get_global_config;
        internal _obs_enum_profiles_fn _obs_enum_profiles;
        internal _obs_add_profile_fn _obs_add_profile;
        internal _obs_change_profile_fn _obs_change_profile;
        internal _obs_delete_current_profile_fn _obs_delete_current_profile;
        internal _obs_get_profile_path_fn _obs_get_profile_path;
        internal _obs_reset_video_fn _obs_reset_video;
        internal _obs_ui_run_task_fn _obs_ui_run_task;
        internal _eca_set_obs_setting_changed_handler_fn _eca_set_obs_setting_changed_handler;

        /// <summary>
        /// Entry points for importing profiles and scene collections and for switching collection.
        /// </summary>
        internal _obs_import_profile_fn _obs_import_profile;
        internal _obs_import_scene_collections_fn _obs_import_scene_collections;
        internal _obs_change_scene_collections_fn _obs_change_scene_collections;

        internal _obs_show_setting_fn _obs_show_setting;

        /// <summary>
        /// I1 marshals the return as a one-byte bool, not the default four-byte Win32 BOOL.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        internal delegate bool _eca_set_obs_init_handler_fn(eca_callback_handler_t handler);

        [return: MarshalAs(UnmanagedType.I1)]
        internal delegate bool _eca_set_obs_setting_changed_handler_fn(eca_callback_handler_t handler);

        /// <summary>
        /// The marshaler type string names the nested UTF8StringMarshaler inside OBS.libobs. It
        /// converts the managed string to UTF-8 for the native call.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        internal delegate bool _obs_add_profile_fn([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "OBS.libobs+UTF8StringMarshaler")] string name);

        [return: MarshalAs(UnmanagedType.I1)]
        internal delegate bool _obs_change_profile_fn([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "OBS.libobs+UTF8StringMarshaler")] string name);

        [return: MarshalAs(UnmanagedType.I1)]
        internal delegate bool _obs_change_scene_collections_fn([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "OBS.libobs+UTF8StringMarshaler")] string scene_collection_name);

        [return: MarshalAs(UnmanagedType.I1)]
        internal delegate bool _obs_delete_current_profile_fn();

        /// <summary>
        /// The native side calls the callback with each profile's name and path.
        /// </summary>
        internal delegate void _obs_enum_profiles_fn(enum_callback callback);

        internal delegate IntPtr _obs_get_global_config_fn();

        internal delegate IntPtr _obs_get_profile_config_fn();

        /// <summary>
        /// Writes a path into a caller-allocated buffer of the given size. OBSHelper treats a
        /// positive return value as success.
        /// </summary>
        internal delegate int _obs_get_profile_path_fn(IntPtr path, int size, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "OBS.libobs+UTF8StringMarshaler")] string file);

        internal delegate void _obs_hide_fn();

        /// <summary>
        /// The profile directory is marshalled as UTF-8, but the name is passed as a raw pointer.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        internal delegate bool _obs_import_profile_fn([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "OBS.libobs+UTF8StringMarshaler")] string profile_dir, IntPtr profile_name);

        [return: MarshalAs(UnmanagedType.I1)]
        internal delegate bool _obs_import_scene_collections_fn([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "OBS.libobs+UTF8StringMarshaler")] string scene_collection_json_file, IntPtr scene_collection_name);

        [return: MarshalAs(UnmanagedType.I1)]
        internal delegate bool _obs_ready_fn();

        internal delegate void _obs_reset_video_fn();

        internal delegate void _obs_save_project_fn();

        internal delegate void _obs_show_fn();

        internal delegate void _obs_show_setting_fn(int page_index);

        /// <summary>
        /// Runs the handler on the OBS UI thread with the given data pointer. OBSHelper always
        /// passes IntPtr.Zero.
        /// </summary>
        internal delegate void _obs_ui_run_task_fn(ui_task_handler_t handler, IntPtr data);

        /// <summary>
        /// A parameterless callback type used for both the init handler and the settings-changed
        /// handler. Native code keeps only a function pointer, so the caller must keep the delegate
        /// instance referenced.
        /// </summary>
        internal delegate void eca_callback_handler_t();

        [return: MarshalAs(UnmanagedType.I1)]
        internal delegate bool enum_callback([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "OBS.libobs+UTF8StringMarshaler")] string name, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "OBS.libobs+UTF8StringMarshaler")] string path);

        internal delegate void ui_task_handler_t(IntPtr data);

        /// <summary>
        /// Ready gates the calls into native code in OBSHelper's constructor and in
        /// GetProfileConfig.
        /// </summary>
        private readonly bool ready;
        internal bool Ready => ready;
    }
}
