/*
 * Resize modes for custom window chrome, plus managed copies of the Win32 POINT, MINMAXINFO,
 * NCCALCSIZE_PARAMS, WINDOWPOS and RECT structures. With these copies, data behind a window
 * message's lParam can be marshalled into managed code and written back.
 */
using Calabash.UI.Common;
using System.Runtime.InteropServices;
using System.Reflection;
using System;
using Calabash.Util.Win32;
namespace Calabash.UI.Behaviors
{

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum CalabashResizeMode
    {
        CanResize,
        HorizontalOnly,
        VerticalOnly,
        NoResize
    }


    /// <summary>
    /// Sequential layout keeps the fields in declared order, so the struct matches the native
    /// layout; reordering or adding fields breaks marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct tagPOINT
    {
        /// <summary>
        /// 32-bit signed fields match the native LONG coordinates.
        /// </summary>
        public Int32 x;

        public Int32 y;
    }

    /// <summary>
    /// Layout of the data that WM_GETMINMAXINFO points to; the handler edits it to limit a window's
    /// maximized and drag sizes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct tagMINMAXINFO
    {
        /// <summary>
        /// Windows reserves this field and does not use it.
        /// </summary>
        public tagPOINT ptReserved;

        /// <summary>
        /// Width and height the window takes when maximized.
        /// </summary>
        public tagPOINT ptMaxSize;

        /// <summary>
        /// Top-left position of the maximized window.
        /// </summary>
        public tagPOINT ptMaxPosition;

        /// <summary>
        /// Smallest size the user can drag the window to.
        /// </summary>
        public tagPOINT ptMinTrackSize;

        /// <summary>
        /// Largest size the user can drag the window to.
        /// </summary>
        public tagPOINT ptMaxTrackSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct tagNCCALCSIZE_PARAMS
    {
        /// <summary>
        /// ByValArray with SizeConst 3 embeds three RECTs inline, as the native fixed array does.
        /// On WM_NCCALCSIZE, the first rectangle holds the proposed window rectangle, and on return
        /// it holds the client area.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public tagRECT[] rgrc;

        /// <summary>
        /// WINDOWPOS*
        /// </summary>
        public tagWINDOWPOS lppos;
    }

    /// <summary>
    /// Mirrors WINDOWPOS as sent with WM_WINDOWPOSCHANGING and WM_WINDOWPOSCHANGED. Here cx and cy
    /// are width and height rather than right and bottom, and flags holds SWP_ values such as those
    /// in SetWindowPosFlags.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct tagWINDOWPOS
    {
        /// <summary>
        /// HWND->HWND__*
        /// </summary>
        public IntPtr hwndInsertAfter;

        /// <summary>
        /// HWND->HWND__*
        /// </summary>
        public IntPtr hwnd;

        /// <summary>
        /// int
        /// </summary>
        public Int32 x;

        /// <summary>
        /// int
        /// </summary>
        public Int32 y;

        /// <summary>
        /// int
        /// </summary>
        public Int32 cx;

        /// <summary>
        /// int
        /// </summary>
        public Int32 cy;

        /// <summary>
        /// UINT->unsigned int
        /// </summary>
        public UInt32 flags;
    }

    /// <summary>
    /// Screen rectangle with exclusive right and bottom edges.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct tagRECT
    {
        /// <summary>
        /// Width is right minus left, so left 100 and right 400 give 300 pixels.
        /// </summary>
        public Int32 left;

        public Int32 top;

        public Int32 right;

        public Int32 bottom;
    }
}
