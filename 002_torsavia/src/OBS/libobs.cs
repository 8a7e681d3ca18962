/*
 * Declares P/Invoke bindings into the native "obs" library, all with the Cdecl convention, plus
 * the struct and callback delegate types those calls need. Every string parameter goes through
 * UTF8StringMarshaler, which hands native code a zero-terminated UTF-8 copy for the length of one
 * call and frees it afterwards. A signal_callback_t passed to signal_handler_connect_ref is called
 * by native code later, so the caller must keep that delegate instance reachable while it is
 * connected; otherwise the garbage collector may free the thunk native code jumps to.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace OBS {
    /// <summary>
    /// The libobs (obs.dll) entry points and types this app calls.
    /// </summary>
    public static partial class libobs {
        /// <summary>
        /// On Windows the loader resolves "obs" to obs.dll.
        /// </summary>
        const string importLibrary = "obs";

        /// <summary>
        /// Matches the native signal callback: data is the pointer given when connecting and cd is
        /// the signal's calldata.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void signal_callback_t(IntPtr data, IntPtr cd);

        /// <summary>
        /// Field order and types follow struct obs_video_info in obs.h; the enums are 4-byte ints
        /// and gpu_conversion is a one-byte bool.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct obs_video_info {
            /// <summary>
            /// Sequential layout copies the fields in declaration order, so inserting, reordering
            /// or resizing a field misreads every field after it.
            /// </summary>
            public IntPtr graphics_module;
            public uint fps_num;
            public uint fps_den;
            public uint base_width;
            public uint base_height;
            public uint output_width;
            public uint output_height;
            public int output_format;
            public uint adapter;
            /// <summary>
            /// I1 makes this one byte, as in C; the default bool marshaling is four bytes and would
            /// shift colorspace, range and scale_type.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool gpu_conversion;
            public int colorspace;
            public int range;
            public int scale_type;
        }

        [DllImport(importLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint obs_get_version();

        /// <summary>
        /// The return is a one-byte C bool, so I1 is needed; the default would read a four-byte
        /// value.
        /// </summary>
        [DllImport(importLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool obs_get_video_info(ref obs_video_info ovi);

        [DllImport(importLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool proc_handler_call(IntPtr handler, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(UTF8StringMarshaler))] string name, IntPtr calldata);

        /// <summary>
        /// _out must point to at least size bytes; nint has the width of the native size_t.
        /// </summary>
        [DllImport(importLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool calldata_get_data(IntPtr data, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(UTF8StringMarshaler))] string name, IntPtr _out, nint size);

        /// <summary>
        /// new_size bytes are read from _in and stored under name.
        /// </summary>
        [DllImport(importLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern void calldata_set_data(IntPtr data, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(UTF8StringMarshaler))] string name, IntPtr _in, nint new_size);

        /// <summary>
        /// Frees memory handed out by libobs's own allocator, not memory from Marshal.AllocHGlobal.
        /// </summary>
        [DllImport(importLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern void bfree(IntPtr ptr);

        [DllImport(importLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern void signal_handler_connect_ref(IntPtr handler, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(UTF8StringMarshaler))] string signal, signal_callback_t callback, IntPtr data);

        [DllImport(importLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern void signal_handler_disconnect(IntPtr handler, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(UTF8StringMarshaler))] string signal, signal_callback_t callback, IntPtr data);

        /// <summary>
        /// Marshals strings as zero-terminated UTF-8. Only buffers this marshaler allocated are
        /// freed; strings owned by native code (return values, callback arguments) are left alone.
        /// </summary>
        public class UTF8StringMarshaler : ICustomMarshaler {
            /// <summary>
            /// GetInstance returns this one object, so the allocated set is shared by all calls on
            /// all threads, hence the concurrent dictionary.
            /// </summary>
            static readonly UTF8StringMarshaler instance = new UTF8StringMarshaler();
            /// <summary>
            /// Used as a set: keys are buffers this marshaler allocated, values are unused.
            /// </summary>
            readonly ConcurrentDictionary<IntPtr, byte> allocated = new ConcurrentDictionary<IntPtr, byte>();

            public static ICustomMarshaler GetInstance(string cookie) {
                return instance;
            }

            public IntPtr MarshalManagedToNative(object managedObj) {
                if (managedObj == null)
                    return IntPtr.Zero;

                string str = (string)managedObj;
                // One extra byte holds the terminator; a new byte array is zeroed, so it stays 0.
                // For "é", GetByteCount gives 2 and the buffer is 3 bytes.
                int len = Encoding.UTF8.GetByteCount(str);
                byte[] buf = new byte[len + 1];
                Encoding.UTF8.GetBytes(str, 0, str.Length, buf, 0);
                IntPtr ptr = Marshal.AllocHGlobal(buf.Length);
                Marshal.Copy(buf, 0, ptr, buf.Length);
                // Recorded so CleanUpNativeData frees this buffer and nothing else.
                allocated.TryAdd(ptr, 0);
                return ptr;
            }

            public object MarshalNativeToManaged(IntPtr pNativeData) {
                if (pNativeData == IntPtr.Zero)
                    return null;

                // Reads up to the first zero byte and copies it; the native memory is not freed
                // here, as native code owns it.
                return Marshal.PtrToStringUTF8(pNativeData);
            }

            public void CleanUpNativeData(IntPtr pNativeData) {
                // TryRemove frees each buffer at most once; a pointer that came from native code
                // is not in the set and is left alone.
                if (allocated.TryRemove(pNativeData, out _))
                    Marshal.FreeHGlobal(pNativeData);
            }

            public void CleanUpManagedData(object managedObj) {
            }

            public int GetNativeDataSize() {
                // -1 because the native data is a pointer to a buffer of varying length, not a
                // fixed-size value.
                return -1;
            }
        }
    }
}
