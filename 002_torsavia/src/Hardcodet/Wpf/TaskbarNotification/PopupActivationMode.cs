namespace Hardcodet.Wpf.TaskbarNotification {

  /// <summary>
  /// Determines mouse events that cause tray popups
  /// to be shown or hidden.
  /// </summary>
  public enum PopupActivationMode {
    /// <summary>
    /// Popups are displayed when the user clicks the
    /// tray icon with the left mouse button.
    /// </summary>
    LeftClick,
    /// <summary>
    /// Popups are displayed when the user clicks the
    /// tray icon with the right mouse button.
    /// </summary>
    RightClick,
    /// <summary>
    /// Popups are displayed when the user double clicks
    /// the tray icon.
    /// </summary>
    DoubleClick,
    /// <summary>
    /// Popups are displayed when the user clicks the
    /// tray icon with either the right or left mouse button.
    /// </summary>
    LeftOrRightClick,
    /// <summary>
    /// Popups are displayed when the user clicks the
    /// tray icon with the left mouse button or double-clicks
    /// the icon.
    /// </summary>
    LeftOrDoubleClick,
    /// <summary>
    /// Popups are displayed when the user clicks the
    /// tray icon with the middle mouse button.
    /// </summary>
    MiddleClick,
    /// <summary>
    /// Popups are displayed even when all mouse events
    /// occur.
    /// </summary>
    All
  }
}
