// Stand-in for the maker's framework (Quantum.Framework), which can't be had: the application's database
// context of a work context's scope, found without naming its type (the one scoped service that is an EF
// Core DbContext; with Autofac, from the component registry).
namespace Quantum.Framework
{
    using global::System;
    using global::System.Linq;
    using global::Autofac;
    using global::Autofac.Core;
    using global::Microsoft.EntityFrameworkCore;

    public static class WorkContextDbContextExtensions
    {
        /// <summary>
        /// The context of the scope's IDbContextFactory (the one its repositories and unit of work share), else the
        /// DbContext registered in the context's container (the first one registered); throws when there is none.
        /// </summary>
        public static DbContext GetDbContext(this IWorkContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            var provider = context.ServiceProvider;
            if ((provider.GetService(typeof(global::Quantum.FrameWorkCore.EFEx.IDbContextFactory)) as global::Quantum.FrameWorkCore.EFEx.IDbContextFactory)?.GetDBContext() is DbContext scoped)
                return scoped;
            var direct = provider.GetService(typeof(DbContext)) as DbContext;
            if (direct != null)
                return direct;
            if (provider.GetService(typeof(ILifetimeScope)) is ILifetimeScope scope)
            {
                var serviceType = scope.ComponentRegistry.Registrations
                    .SelectMany(r => r.Services.OfType<TypedService>())
                    .Select(s => s.ServiceType)
                    .FirstOrDefault(t => typeof(DbContext).IsAssignableFrom(t) && !t.IsAbstract);
                if (serviceType != null)
                    return (DbContext)scope.Resolve(serviceType);
            }
            throw new InvalidOperationException("No database context is registered in the container.");
        }
    }
}
