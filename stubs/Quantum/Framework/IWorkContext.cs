// Stand-in for the maker's framework (Quantum.Framework), which can't be had: the work context of a unit
// of work (a request or a background task): the container scope that its services come from.
namespace Quantum.Framework
{
    using global::System;

    public interface IWorkContext
    {
        /// <summary>The scope's service provider (Autofac's when the host uses Autofac).</summary>
        IServiceProvider ServiceProvider { get; }

        /// <summary>
        /// The service registered for T in this scope; a concrete T that nobody registered is built with its
        /// constructor's arguments taken from the scope (new instance per call). Throws when neither works.
        /// </summary>
        T Resolve<T>();

        /// <summary>A new scope of the same container for work that runs apart (a task, another warehouse).</summary>
        IWorkContextScope CreateScopeWithWorkContextForNewTask();
    }
}
