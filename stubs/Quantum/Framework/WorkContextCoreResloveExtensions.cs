// Stand-in for the maker's framework (Quantum.Framework), which can't be had: resolving a service from a work
// context, called as (Quantum.Framework.)WorkContextCoreResloveExtensions.Resolve<T>(unity).
namespace Quantum.Framework
{
    using global::System;

    public static class WorkContextCoreResloveExtensions
    {
        /// <summary>T resolved from the container scope of the work context.</summary>
        public static T Resolve<T>(IWorkContext unity)
        {
            if (unity == null) throw new ArgumentNullException(nameof(unity));
            return unity.Resolve<T>();
        }
    }
}
