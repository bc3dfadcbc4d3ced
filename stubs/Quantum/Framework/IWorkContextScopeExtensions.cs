// Stand-in for the maker's framework (Quantum.Framework), which can't be had: typed access to a scope's work context.
namespace Quantum.Framework
{
    public static class IWorkContextScopeExtensions
    {
        /// <summary>The scope's work context as T (null when it is not a T).</summary>
        public static T WorkContext<T>(this IWorkContextScope scope) where T : class, IWorkContext
        {
            return scope?.WorkContext as T;
        }
    }
}
