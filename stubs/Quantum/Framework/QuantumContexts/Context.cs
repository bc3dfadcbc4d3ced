// Stand-in for the maker's framework (Quantum.Framework.QuantumContexts), which can't be had: the ambient
// work context of the running flow (AsyncLocal) and the root/scoped providers, reached as
// `using Quantum.Framework.QuantumContexts;` then `Context.X` (the global-namespace class QuantumContexts in
// stubs/Quantum/Framework/QuantumContexts.cs forwards `QuantumContexts.Context.X` here).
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
