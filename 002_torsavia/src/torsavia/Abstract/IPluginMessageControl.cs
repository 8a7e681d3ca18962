/*
 * Per-key tip check, per-key local config update, and a readiness flag.
 */
namespace torsavia.Abstract
{
    public interface IPluginMessageControl
    {
        bool IsNeedTip(string key);
        void UpdateLocalConfig(string key);

        bool IsReady { get; }
    }
}
