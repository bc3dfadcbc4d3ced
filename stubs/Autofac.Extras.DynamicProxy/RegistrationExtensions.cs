// Stand-in for Autofac.Extras.DynamicProxy (no registry serves it): interface interception of Autofac
// registrations with Castle DynamicProxy.

namespace Autofac.Extras.DynamicProxy
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::Autofac.Builder;
    using global::Autofac.Core;
    using global::Autofac.Core.Resolving.Pipeline;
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
            // In the activation phase of the registration's pipeline, so that the proxy (which is not a TLimit)
            // becomes the instance that the scope shares.
            builder.ConfigurePipeline(pipeline => pipeline.Use(PipelinePhase.Activation, MiddlewareInsertionMode.StartOfPhase, (context, next) =>
            {
                next(context);
                var types = context.Registration.Metadata.TryGetValue(InterceptorsKey, out var value) ? (IEnumerable<Type>)value : null;
                if (types == null || context.Instance == null) return;
                var interfaces = context.Registration.Services.OfType<IServiceWithType>().Select(s => s.ServiceType)
                    .Where(t => t.IsInterface && t.IsInstanceOfType(context.Instance)).Distinct().ToArray();
                if (interfaces.Length == 0) return;
                var interceptors = types.Select(t => (IInterceptor)(context.ResolveOptional(t) ?? Activator.CreateInstance(t))).ToArray();
                context.Instance = Generator.CreateInterfaceProxyWithTargetInterface(interfaces[0], interfaces.Skip(1).ToArray(), context.Instance, interceptors);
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
