// Stand-in for the maker's framework (Quantum.Framework.QuantumContexts), which can't be had: the ambient
// work context of the running flow (AsyncLocal) and the root/scoped providers. src/ reaches it two ways:
// `using Quantum.Framework.QuantumContexts;` then `Context.X` (namespace Quantum.Framework.QuantumContexts,
// class Context), and `QuantumContexts.Context.X` from files that import only Quantum.Framework; the
// second spelling is served by the global-namespace class QuantumContexts below, which forwards to the first
// (a type and a namespace can't share the name Quantum.Framework.QuantumContexts).
using System;
using System.Threading;

namespace Quantum.Framework.QuantumContexts
{
    public static class Context
    {
        private static readonly AsyncLocal<IWorkContext> current = new AsyncLocal<IWorkContext>();

        /// <summary>The application's root provider (set by the host at start).</summary>
        public static IServiceProvider RootServiceProvider { get; set; }

        /// <summary>The work context of the running flow (request or task); null outside one.</summary>
        public static IWmsWorkContext CurrentWorkContext
        {
            get { return current.Value as IWmsWorkContext; }
            set { current.Value = value; }
        }

        /// <summary>The provider of the current work context's scope, else the root provider.</summary>
        public static IServiceProvider ScopedServiceProvider => current.Value?.ServiceProvider ?? RootServiceProvider;

        /// <summary>The current work context as T (null when there is none or it is not a T).</summary>
        public static T GetCurrentWorkContxt<T>() where T : class, IWorkContext
        {
            return current.Value as T;
        }

        /// <summary>
        /// A child scope of the current work context (of the root provider when there is none), whose work context
        /// is the current one until the scope is disposed; then the previous one is current again.
        /// </summary>
        public static IWorkContextScope CreateScopeWithWorkContextForNewTask()
        {
            var parent = CurrentWorkContext;
            IWorkContextScope scope;
            if (parent != null)
            {
                scope = parent.CreateScopeWithWorkContextForNewTask();
            }
            else
            {
                if (RootServiceProvider == null)
                    throw new InvalidOperationException("The root service provider is not set (the host has not started).");
                var serviceScope = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.CreateScope(RootServiceProvider);
                var child = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<IWmsWorkContext>(serviceScope.ServiceProvider)
                    ?? new DefaultWmsWorkContext(serviceScope.ServiceProvider);
                scope = new WorkContextScope(serviceScope, child);
            }
            return new CurrentScope(scope, Use(scope.WorkContext));
        }

        /// <summary>A scope that, while open, holds the current work context.</summary>
        private sealed class CurrentScope : IWorkContextScope
        {
            private readonly IWorkContextScope inner;
            private readonly IDisposable restore;
            public CurrentScope(IWorkContextScope inner, IDisposable restore) { this.inner = inner; this.restore = restore; }
            public IWorkContext WorkContext => inner.WorkContext;
            public T Resolve<T>() => inner.Resolve<T>();
            public T GetWorkContext<T>() where T : class, IWorkContext => inner.GetWorkContext<T>();
            public void Dispose()
            {
                restore.Dispose();
                inner.Dispose();
            }
        }

        /// <summary>Makes <paramref name="workContext"/> current until the result is disposed, then restores the previous one.</summary>
        public static IDisposable Use(IWorkContext workContext)
        {
            var previous = current.Value;
            current.Value = workContext;
            return new Restore(previous);
        }

        private sealed class Restore : IDisposable
        {
            private readonly IWorkContext previous;
            public Restore(IWorkContext previous) { this.previous = previous; }
            public void Dispose() { current.Value = previous; }
        }
    }
}

/// <summary>The spelling QuantumContexts.Context (see the file header).</summary>
public static class QuantumContexts
{
    public static class Context
    {
        public static global::System.IServiceProvider RootServiceProvider
        {
            get { return Quantum.Framework.QuantumContexts.Context.RootServiceProvider; }
            set { Quantum.Framework.QuantumContexts.Context.RootServiceProvider = value; }
        }

        public static Quantum.Framework.IWmsWorkContext CurrentWorkContext
        {
            get { return Quantum.Framework.QuantumContexts.Context.CurrentWorkContext; }
            set { Quantum.Framework.QuantumContexts.Context.CurrentWorkContext = value; }
        }

        public static global::System.IServiceProvider ScopedServiceProvider => Quantum.Framework.QuantumContexts.Context.ScopedServiceProvider;

        public static T GetCurrentWorkContxt<T>() where T : class, Quantum.Framework.IWorkContext
        {
            return Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<T>();
        }

        public static Quantum.Framework.IWorkContextScope CreateScopeWithWorkContextForNewTask()
        {
            return Quantum.Framework.QuantumContexts.Context.CreateScopeWithWorkContextForNewTask();
        }
    }
}
