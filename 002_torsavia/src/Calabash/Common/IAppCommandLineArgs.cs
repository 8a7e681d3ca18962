namespace Calabash.Common
{
    /// <summary>
    /// The command line the host was started with, as "--key=value" pairs. The key keeps its
    /// leading dashes, e.g. "--debug".
    /// </summary>
    public interface IAppCommandLineArgs
    {
        bool TryGetValue(string key, out string value);
    }
}
