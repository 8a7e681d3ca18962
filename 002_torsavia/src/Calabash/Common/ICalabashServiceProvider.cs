/*
 * Contract for looking up services: a caller asks for one service or for all of them, by generic
 * type, by runtime Type, or by a string key.
 */
using System;
using System.Collections.Generic;

namespace Calabash.Common
{
    public interface ICalabashServiceProvider
    {
        T GetService<T>();
        T GetService<T>(string key);

        object GetService(Type serviceType);
        IEnumerable<object> GetServices(Type serviceType);
        IEnumerable<T> GetServices<T>();
    }
}
