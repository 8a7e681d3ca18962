using System;

namespace Calabash.Common
{
    /// <summary>
    /// Marks a class for registration in the host's container. Without a service type the class is
    /// registered as itself and as every interface it implements, all resolving to one instance.
    /// With a service type and a nice name it is registered under that type, keyed by the name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class InjectAttribute : Attribute
    {
        public InjectAttribute(LifetimeType lifetimeType, Type serviceType = null, string niceName = null, string key = null)
        {
            this.LifetimeType = lifetimeType;
            this.ServiceType = serviceType;
            this.NiceName = niceName;
            this.Key = key;
        }

        public LifetimeType LifetimeType { get; }

        public Type ServiceType { get; }

        public string NiceName { get; }

        public string Key { get; }
    }
}
