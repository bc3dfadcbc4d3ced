// Stand-in for Autofac.Extras.DynamicProxy (no registry serves it): interface interception of Autofac
// registrations with Castle DynamicProxy.

namespace Autofac.Extras.DynamicProxy
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::Autofac.Builder;
    using global::Autofac.Core;
    using global::Castle.DynamicProxy;

    public static class RegistrationExtensions
    {
        private const string InterceptorsKey = "Autofac.Extras.DynamicProxy.RegistrationExtensions.InterceptorsPropertyName";

        private static readonly ProxyGenerator Generator = new ProxyGenerator();

        /// <summary>
        /// On activation the instance is wrapped in an interface proxy for the registration's interface services,
        /// calling the interceptors named with <see cref="InterceptedBy"/> (resolved from the container).
        /// </summary>
        public static IRegistrationBuilder<TLimit, TActivatorData, TStyle> EnableInterfaceInterceptors<TLimit, TActivatorData, TStyle>(
            this IRegistrationBuilder<TLimit, TActivatorData, TStyle> builder)
        {
            // A pipeline step of the activation (as the library does), not an OnActivating handler: the handler's
            // typed instance (the concrete class) can't hold the interface proxy that replaces it.
            builder.ConfigurePipeline(p => p.Use(global::Autofac.Core.Resolving.Pipeline.PipelinePhase.Activation, global::Autofac.Core.Resolving.Pipeline.MiddlewareInsertionMode.StartOfPhase, (e, next) =>
            {
                next(e);
                var types = e.Registration.Metadata.TryGetValue(InterceptorsKey, out var value) ? (IEnumerable<Type>)value : null;
                if (types == null || e.Instance == null) return;
                var interfaces = e.Registration.Services.OfType<IServiceWithType>().Select(s => s.ServiceType)
                    .Where(t => t.IsInterface && t.IsInstanceOfType(e.Instance)).Distinct().ToArray();
                if (interfaces.Length == 0) return;
                var interceptors = types.Select(t => (IInterceptor)(e.ResolveOptional(t) ?? Activator.CreateInstance(t))).ToArray();
                e.Instance = Generator.CreateInterfaceProxyWithTargetInterface(interfaces[0], interfaces.Skip(1).ToArray(), e.Instance, interceptors);
            }));
            return builder;
        }

        /// <summary>Names the interceptor types (IInterceptor) that the proxy of this registration calls.</summary>
        public static IRegistrationBuilder<TLimit, TActivatorData, TStyle> InterceptedBy<TLimit, TActivatorData, TStyle>(
            this IRegistrationBuilder<TLimit, TActivatorData, TStyle> builder, params Type[] interceptorServiceTypes)
        {
            if (interceptorServiceTypes == null || interceptorServiceTypes.Length == 0) throw new ArgumentNullException(nameof(interceptorServiceTypes));
            var metadata = builder.RegistrationData.Metadata;
            var existing = metadata.TryGetValue(InterceptorsKey, out var value) ? (IEnumerable<Type>)value : Enumerable.Empty<Type>();
            metadata[InterceptorsKey] = existing.Concat(interceptorServiceTypes).Distinct().ToArray();
            return builder;
        }
    }
}
