/*
 * Service lifetimes: one shared instance, one instance per scope, or a new instance for each
 * dependency.
 */
namespace Calabash.Common
{
    /// <summary>
    /// 声明周期的枚举
    /// </summary>
    public enum LifetimeType
    {
        Singleton,
        Scope,
        InstancePerDependency
    }
}
