using System;
using Calabash.UI.Common;
using Microsoft.Extensions.DependencyInjection;

namespace Calabash.UI
{
    /// <summary>
    /// Creates view models by the key they are registered under ([Inject] with typeof(IViewModel)
    /// and a nice name); a transient view model is a new instance on each call. An unknown key
    /// gives null.
    /// </summary>
    internal class ViewModelFactory : IViewModelFactory
    {
        private readonly IServiceProvider serviceProvider;

        public ViewModelFactory(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        public IViewModel Create(string key)
        {
            return this.serviceProvider.GetKeyedService<IViewModel>(key);
        }
    }
}
