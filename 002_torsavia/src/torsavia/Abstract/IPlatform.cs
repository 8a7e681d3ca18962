/*
 * Declares two read-only shapes: a platform with id and name, and a plugin category that adds two
 * icons and an online flag.
 */
namespace torsavia.Abstract
{
    public interface IPlatform
    {
        string Id { get; }
        string Name { get; }
    }

    public interface IPluginCategory
    {
        string Id { get; }
        string Name { get; }
        string NormalIcon { get; }
        string OverIcon { get; }
        bool IsOnline { get; }
    }
}
