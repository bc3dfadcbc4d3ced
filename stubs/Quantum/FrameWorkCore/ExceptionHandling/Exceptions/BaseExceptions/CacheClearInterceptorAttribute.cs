// Stand-in for the maker's framework (Quantum.FrameWorkCore.ExceptionHandling.Exceptions.BaseExceptions),
// which can't be had: marks a method after which the cached data of the given tables is stale.
namespace Quantum.FrameWorkCore.ExceptionHandling.Exceptions.BaseExceptions
{
    using global::System;

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class CacheClearInterceptorAttribute : Attribute
    {
        public CacheClearInterceptorAttribute(Type tableType)
        {
            TableType = tableType;
        }

        /// <summary>The table (entity type) whose cache the method makes stale.</summary>
        public Type TableType { get; }
    }
}
