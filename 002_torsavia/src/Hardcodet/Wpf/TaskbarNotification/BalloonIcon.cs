namespace Hardcodet.Wpf.TaskbarNotification {

  /// <summary>
  /// Values run from 0 to 3 in declaration order. None shows the balloon without an icon.
  /// </summary>
  public enum BalloonIcon {
    /// <summary>
    /// No icon is displayed.
    /// </summary>
    None,

    /// <summary>
    /// An information icon is displayed. 
    /// </summary>
    Info,

    /// <summary>
    /// A warning icon is displayed.
    /// </summary>
    Warning,

    /// <summary>
    /// An error icon is displayed.
    /// </summary>
    Error,
  }
}
