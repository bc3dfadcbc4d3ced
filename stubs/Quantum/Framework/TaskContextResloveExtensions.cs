// Stand-in for the maker's framework (Quantum.Framework), which can't be had: resolving a service in the
// work context that a task context kept from the flow that made it.
namespace Quantum.Framework
{
    using global::System;
    using global::Quantum.FrameWorkCore.CommonModels;

    public static class TaskContextResloveExtensions
    {
        /// <summary>T from the task context's work context (the current one when it kept none).</summary>
        public static T Resolve<T>(this TaskContext task)
        {
            var context = task?.WorkContext ?? global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext
                          ?? throw new InvalidOperationException("The task context has no work context.");
            return context.Resolve<T>();
        }
    }
}
