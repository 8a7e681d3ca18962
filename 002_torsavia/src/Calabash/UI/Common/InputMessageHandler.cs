/*
 * Callback for raw window messages; handled is passed by reference, so the handler can set it to
 * tell the caller it took the message.
 */
using System;

namespace Calabash.UI.Common
{
    public delegate void InputMessageHandler(IntPtr hwnd, IntPtr wParam, IntPtr lParam, ref bool handled);
}
