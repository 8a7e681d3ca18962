/*
 * Registers a singleton version provider whose base VersionProvider is constructed with this
 * assembly's simple name.
 */
using torsavia.Abstract;
using Calabash.Common;
using System.Reflection;

namespace torsavia.UI
{
    [Inject(LifetimeType.Singleton)]
    public class AppVersionProvider : VersionProvider, IVersionProvider
    {
        public AppVersionProvider(
            IApplicationHostConfigure hostConfigure)
            : base(typeof(AppVersionProvider).Assembly.GetName().Name)
        {
        }
    }
}
