// Stand-in for the maker's framework (Quantum.Framework), which can't be had: the work context that the
// host registers per container scope (see AddWmsWorkContext). It resolves from the scope's provider
// (Autofac when the host uses it: named services through ResolveNamed), builds unregistered concrete
// classes like the Unity container did, and carries the warehouse and values of the unit of work.
namespace Quantum.Framework
{
    using global::System;
    using global::System.Collections.Concurrent;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::Autofac;
    using global::Microsoft.Extensions.DependencyInjection;
    using global::Quantum.FrameWorkCore.CommonModels;
    using global::Quantum.FrameWorkCore.UserSession;
    using global::SCM.RoleManage.DTO;

    /// <summary>Registration checks on a work context's service provider.</summary>
    public static class ServiceProviderRegistrationExtensions
    {
        /// <summary>Whether a service is registered for the type (under the key, when one is given; a KeyParameter gives its name).</summary>
        public static bool IsRegistered(this IServiceProvider provider, Type serviceType, object key = null)
        {
            if (provider == null || serviceType == null)
                return false;
            if (key is KeyParameter keyParameter)
                key = keyParameter.Key;
            if (provider.GetService(typeof(ILifetimeScope)) is ILifetimeScope scope)
                return key == null ? scope.IsRegistered(serviceType) : scope.IsRegisteredWithKey(key, serviceType);
            if (key == null)
                return provider.GetService(typeof(IServiceProviderIsService)) is IServiceProviderIsService isService && isService.IsService(serviceType);
            return provider.GetService(typeof(IServiceProviderIsKeyedService)) is IServiceProviderIsKeyedService isKeyed && isKeyed.IsKeyedService(serviceType, key);
        }
    }
}
