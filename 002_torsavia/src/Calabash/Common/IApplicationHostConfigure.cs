namespace Calabash.Common
{
    /// <summary>
    /// What the host needs to know of the application it starts: the mutex name, the id that names
    /// its data folder, its title and its company.
    /// </summary>
    public interface IApplicationHostConfigure
    {
        string ApplicationMutexName { get; }
        string AppId { get; }
        string AppTitle { get; }
        string Company { get; }
    }
}
