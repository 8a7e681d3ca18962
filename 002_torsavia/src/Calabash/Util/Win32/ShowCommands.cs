namespace Calabash.Util.Win32
{
    /// <summary>
    /// The nShowCmd values of ShellExecute.
    /// </summary>
    public enum ShowCommands : int
    {
        SW_SHOWNORMAL = 1,
    }
}
