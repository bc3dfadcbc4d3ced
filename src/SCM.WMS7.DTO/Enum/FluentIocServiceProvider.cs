using Autofac;
using Microsoft.Extensions.DependencyInjection;

namespace SCM.WMS7.DTO.Enum
{
    /// <summary>The container of the running flow.</summary>
    public static class FluentIocServiceProvider
    {
        /// <summary>The lifetime scope of the current work context (of the application when there is none).</summary>
        public static ILifetimeScope Container => global::Quantum.Framework.QuantumContexts.Context.ScopedServiceProvider.GetRequiredService<ILifetimeScope>();
    }
}
