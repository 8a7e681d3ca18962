namespace Calabash.Common
{
    /// <summary>
    /// A named log, handed out by ILoggerProvider.
    /// </summary>
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Error(string message);
    }
}
