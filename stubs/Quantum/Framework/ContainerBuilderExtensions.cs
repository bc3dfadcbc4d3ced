// Stand-in for the maker's framework (Quantum.Framework), which can't be had: the Unity-style registration
// helpers that src/ calls on Autofac's ContainerBuilder (AddScoped / AddTransient). A string argument makes
// an Autofac named service (resolved with ResolveNamed / IWmsWorkContext.Resolve<T>(name)). The first call
// on a builder also lets the container build classes of the application's own assemblies (SCM.*) that nobody
// registered, one instance per use, as the Unity container the code was written for did.
namespace Quantum.Framework
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Runtime.CompilerServices;
    using global::Autofac;
    using global::Autofac.Core;
    using global::Autofac.Core.Activators.Reflection;
    using global::Autofac.Features.ResolveAnything;

    public static class ContainerBuilderExtensions
    {
        private static readonly ConditionalWeakTable<ContainerBuilder, object> prepared = new ConditionalWeakTable<ContainerBuilder, object>();

        /// <summary>Registers the class as itself and as the application's abstract classes it derives from (code resolves the abstract ShippingOrderRelatedData of CacheShippingOrderRelatedData).</summary>
        public static ContainerBuilder AddScoped<TService>(this ContainerBuilder builder) where TService : class
        {
            Prepare(builder).RegisterType<TService>().AsSelf().As(AbstractBases(typeof(TService)).ToArray()).InstancePerLifetimeScope().UsingConstructor(Constructors);
            return builder;
        }

        public static ContainerBuilder AddScoped<TService, TImplementation>(this ContainerBuilder builder)
            where TService : class where TImplementation : class, TService
        {
            Prepare(builder).RegisterType<TImplementation>().As<TService>().InstancePerLifetimeScope().UsingConstructor(Constructors);
            return builder;
        }

        public static ContainerBuilder AddScoped<TService, TImplementation>(this ContainerBuilder builder, string name)
            where TService : class where TImplementation : class, TService
        {
            Prepare(builder).RegisterType<TImplementation>().Named<TService>(name).InstancePerLifetimeScope().UsingConstructor(Constructors);
            return builder;
        }

        public static ContainerBuilder AddScoped(this ContainerBuilder builder, Type serviceType)
        {
            return builder.AddScoped(serviceType, serviceType);
        }

        /// <summary>Registers <paramref name="implementationType"/> as <paramref name="serviceType"/>; open generic types register as generics.</summary>
        public static ContainerBuilder AddScoped(this ContainerBuilder builder, Type serviceType, Type implementationType)
        {
            Prepare(builder);
            if (implementationType.IsGenericTypeDefinition)
                builder.RegisterGeneric(implementationType).As(serviceType).InstancePerLifetimeScope();
            else
                builder.RegisterType(implementationType).As(serviceType).InstancePerLifetimeScope().UsingConstructor(Constructors);
            return builder;
        }

        public static ContainerBuilder AddTransient<TService>(this ContainerBuilder builder) where TService : class
        {
            Prepare(builder).RegisterType<TService>().AsSelf().InstancePerDependency().UsingConstructor(Constructors);
            return builder;
        }

        public static ContainerBuilder AddTransient<TService, TImplementation>(this ContainerBuilder builder)
            where TService : class where TImplementation : class, TService
        {
            Prepare(builder).RegisterType<TImplementation>().As<TService>().InstancePerDependency().UsingConstructor(Constructors);
            return builder;
        }

        public static ContainerBuilder AddTransient<TService, TImplementation>(this ContainerBuilder builder, string name)
            where TService : class where TImplementation : class, TService
        {
            Prepare(builder).RegisterType<TImplementation>().Named<TService>(name).InstancePerDependency().UsingConstructor(Constructors);
            return builder;
        }

        private static readonly IConstructorSelector Constructors = new LongestConstructorSelector();

        /// <summary>
        /// The constructor with the most parameters the container can fill (of ProcessStepManager's, the one it can build,
        /// not a longer one taking values no registration gives); where two such constructors tie
        /// (CacheLocationData(CrudRepositoryBase) and CacheLocationData(IWmsWorkContext)), the one that takes the work context.
        /// When none can be filled, the longest, so that the container names what it lacks.
        /// </summary>
        private sealed class LongestConstructorSelector : IConstructorSelector
        {
            public BoundConstructor SelectConstructorBinding(BoundConstructor[] constructorBindings, IEnumerable<global::Autofac.Core.Parameter> parameters)
            {
                var buildable = constructorBindings.Where(c => c.CanInstantiate).ToArray();
                var candidates = buildable.Length > 0 ? buildable : constructorBindings;
                var longest = candidates.GroupBy(c => c.TargetConstructor.GetParameters().Length).OrderByDescending(g => g.Key).First().ToArray();
                return longest.FirstOrDefault(c => c.TargetConstructor.GetParameters().Any(p => p.ParameterType == typeof(IWmsWorkContext))) ?? longest[0];
            }
        }

        private static ContainerBuilder Prepare(ContainerBuilder builder)
        {
            if (builder == null)
                throw new ArgumentNullException(nameof(builder));
            lock (prepared)
            {
                if (!prepared.TryGetValue(builder, out _))
                {
                    prepared.Add(builder, new object());
                    builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource(IsApplicationClass)
                        .WithRegistrationsAs(registration => registration.UsingConstructor(Constructors)));
                }
            }
            return builder;
        }

        private static IEnumerable<Type> AbstractBases(Type type)
        {
            for (var baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
                if (baseType.IsAbstract && (baseType.Assembly.GetName().Name ?? string.Empty).StartsWith("SCM.", StringComparison.Ordinal))
                    yield return baseType;
        }

        private static bool IsApplicationClass(Type type)
        {
            if (!type.IsClass || type.IsAbstract || type.IsGenericTypeDefinition || type.IsDefined(typeof(CompilerGeneratedAttribute), false))
                return false;
            var name = type.Assembly.GetName().Name ?? string.Empty;
            return name.StartsWith("SCM.", StringComparison.Ordinal);
        }
    }
}
