/*
 * Read-only grant record linking plugin, function and user, with expiry text and remaining
 * seconds.
 */
namespace torsavia.Abstract
{
    public interface IPluginAuthority
    {
        string PluginId { get; }
        string FunctionId { get; }
        string UserId { get; }
        string ExpireTime { get;}
        long LeftSeconds { get; }
    }
}
