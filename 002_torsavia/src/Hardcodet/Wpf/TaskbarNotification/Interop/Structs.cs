using System;

namespace Hardcodet.Wpf.TaskbarNotification.Interop {
  /// <summary>
  /// Mouse events that occur on the tray icon.
  /// </summary>
  public enum MouseEvent {
    /// <summary>
    /// The user moves the mouse over the icon.
    /// </summary>
    MouseMove,

    /// <summary>
    /// The user presses the right mouse button over the icon.
    /// </summary>
    IconRightMouseDown,

    /// <summary>
    /// The user presses the left mouse button over the icon.
    /// </summary>
    IconLeftMouseDown,

    /// <summary>
    /// The user releases the right mouse button over the icon.
    /// </summary>
    IconRightMouseUp,

    /// <summary>
    /// The user releases the left mouse button over the icon.
    /// </summary>
    IconLeftMouseUp,

    /// <summary>
    /// The user presses the middle mouse button over the icon.
    /// </summary>
    IconMiddleMouseDown,

    /// <summary>
    /// The user releases the middle mouse button over the icon.
    /// </summary>
    IconMiddleMouseUp,

    /// <summary>
    /// The user double-clicks the icon.
    /// </summary>
    IconDoubleClick,

    /// <summary>
    /// The balloon tooltip is clicked.
    /// </summary>
    BalloonToolTipClicked
  }

 
  /// <summary>
  /// Contains information about a point.
  /// </summary>
  public struct Point {
    /// <summary>
    /// Plain int fields keep the native two-int layout for interop.
    /// </summary>
    public int X;
    public int Y;
  }

  /// <summary>
  /// Signature of the window procedure.
  /// </summary>
  public delegate IntPtr WindowProcedureHandler(
    IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam);


 

  /// <summary>
  /// The status of the icon
  /// </summary>
  public enum IconState {
    /// <summary>
    /// Hidden is bit 0. Visible is the absence of that bit, not a separate bit.
    /// </summary>
    Visible = 0x0,
    Hidden = 0x1,
  }

  /// <summary>
  /// Commands that are sent to the notification area.
  /// </summary>
  public enum NotifyCommand {
    /// <summary>
    /// These are the NIM_ codes of Shell_NotifyIcon: Add 0, Modify 1, Delete 2, SetFocus 3 and
    /// SetVersion 4.
    /// </summary>
    Add = 0x0,
    Modify = 0x1,
    Delete = 0x2,
    SetFocus = 0x3,
    SetVersion = 0x4
  }

  /// <summary>
  /// Notification icon versions.
  /// </summary>
  public enum NotifyIconVersion {
    /// <summary>
    /// Windows 95 version (discontinued, only use for compatibility).
    /// </summary>
    Win95 = 0x0,

    /// <summary>
    /// Windows 2000 and later.
    /// </summary>
    Win2000 = 0x3,
    /// <summary>
    /// Windows Vista and later.
    /// </summary>
    Vista = 0x4
  }
}
