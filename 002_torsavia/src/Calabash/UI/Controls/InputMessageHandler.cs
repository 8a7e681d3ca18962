/*
 * Internal form of the window-message callback, without a handled flag for the handler to set.
 */
using System;

namespace Calabash.UI.Controls
{
    internal delegate void InputMessageHandler(IntPtr hwnd, IntPtr wParam, IntPtr lParam);
}
