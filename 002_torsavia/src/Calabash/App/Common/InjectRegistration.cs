using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Calabash.Common;
using Microsoft.Extensions.DependencyInjection;

namespace Calabash.App.Common
{
    /// <summary>
    /// Registers the classes marked with [Inject] in the given assemblies, internal ones included.
    /// Without a service type a class is registered as itself and as every interface it
    /// implements, all resolving to the one instance of its lifetime; with a service type and a
    /// nice name it is registered under that type keyed by the name; with a service type only,
    /// under that type.
    /// </summary>
    public static class InjectRegistration
    {
        public static void AddInjectServices(IServiceCollection services, IEnumerable<Assembly> assemblies)
        {
            foreach (var type in assemblies.SelectMany(p => p.GetTypes()))
            {
                var inject = type.GetCustomAttribute<InjectAttribute>(false);
                if (inject == null)
                {
                    continue;
                }
                var lifetime = ToServiceLifetime(inject.LifetimeType);
                if (inject.ServiceType == null)
                {
                    services.Add(new ServiceDescriptor(type, type, lifetime));
                    foreach (var service_type in type.GetInterfaces())
                    {
                        services.Add(new ServiceDescriptor(service_type, p => p.GetRequiredService(type), lifetime));
                    }
                }
                else if (!string.IsNullOrEmpty(inject.NiceName))
                {
                    services.Add(new ServiceDescriptor(inject.ServiceType, inject.NiceName, type, lifetime));
                }
                else
                {
                    services.Add(new ServiceDescriptor(inject.ServiceType, type, lifetime));
                }
            }
        }

        private static ServiceLifetime ToServiceLifetime(LifetimeType lifetimeType)
        {
            switch (lifetimeType)
            {
                case LifetimeType.Scope:
                    return ServiceLifetime.Scoped;
                case LifetimeType.InstancePerDependency:
                    return ServiceLifetime.Transient;
                default:
                    return ServiceLifetime.Singleton;
            }
        }
    }
}
