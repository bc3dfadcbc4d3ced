// Stand-in for the maker's framework (Quantum.Framework), which can't be had: [UnitOfWork] on a service
// method says that the method's changes form one unit of work, saved together when it returns. The framework
// applied it when dispatching the call; here whoever dispatches (the host) asks IsUnitOfWork and commits the
// scope's database context after the method returned without an exception.
namespace Quantum.Framework
{
    using global::System;
    using global::System.Reflection;

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, Inherited = true)]
    public sealed class UnitOfWorkAttribute : Attribute
    {
        /// <summary>Whether the method (or its class) is marked [UnitOfWork].</summary>
        public static bool IsUnitOfWork(MethodInfo method)
        {
            return method != null
                && (method.IsDefined(typeof(UnitOfWorkAttribute), true)
                    || (method.DeclaringType != null && method.DeclaringType.IsDefined(typeof(UnitOfWorkAttribute), true)));
        }
    }
}
