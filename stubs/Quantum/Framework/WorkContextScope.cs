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

    /// <summary>A container scope with its work context; disposing it disposes the scope's services.</summary>
    public class WorkContextScope : IWorkContextScope
    {
        private readonly IServiceScope scope;
        private int disposed;

        public WorkContextScope(IServiceScope scope, IWorkContext workContext)
        {
            this.scope = scope;
            this.WorkContext = workContext;
        }

        public IWorkContext WorkContext { get; }

        public T Resolve<T>() => WorkContext.Resolve<T>();

        public T GetWorkContext<T>() where T : class, IWorkContext => WorkContext as T;

        public void Dispose()
        {
            if (global::System.Threading.Interlocked.Exchange(ref disposed, 1) == 0)
                scope?.Dispose();
        }
    }
}
