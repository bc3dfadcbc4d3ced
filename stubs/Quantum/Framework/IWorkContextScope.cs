// Stand-in for the maker's framework (Quantum.Framework), which can't be had: a child scope of the
// container with its own work context; disposing it disposes the services it made.
namespace Quantum.Framework
{
    using global::System;

    public interface IWorkContextScope : IDisposable
    {
        IWorkContext WorkContext { get; }

        /// <summary>Resolves from the scope's work context.</summary>
        T Resolve<T>();

        /// <summary>The scope's work context as T (null when it is not a T).</summary>
        T GetWorkContext<T>() where T : class, IWorkContext;
    }
}
