/*
 * Every lookup goes straight to the wrapped IServiceProvider, so resolving through this class
 * gives the same instances, lifetimes and keyed registrations as the container. The host registers
 * it as a singleton built from the provider that resolves it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

namespace Calabash.Common
{
    /// <summary>
    /// ICalabashServiceProvider over the host's Microsoft DI container. GetService returns null
    /// when nothing is registered; the keyed lookup reads the keyed registrations.
    /// </summary>
    internal class CalabashServiceProvider : ICalabashServiceProvider
    {
        private readonly IServiceProvider serviceProvider;

        public CalabashServiceProvider(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        public T GetService<T>()
        {
            return this.serviceProvider.GetService<T>();
        }

        public T GetService<T>(string key)
        {
            // Matches only registrations added with a key, such as [Inject] classes that have a
            // service type and a nice name. It returns null when no registration has this key.
            return this.serviceProvider.GetKeyedService<T>(key);
        }

        public object GetService(Type serviceType)
        {
            return this.serviceProvider.GetService(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            return this.serviceProvider.GetServices(serviceType);
        }

        public IEnumerable<T> GetServices<T>()
        {
            return this.serviceProvider.GetServices<T>();
        }
    }
}
