// Stand-in for the maker's framework (Quantum.FrameWorkCore.Data.Pattern), which can't be had: the container
// of the running flow (its current work context), as the old Unity helper gave it.
namespace Quantum.FrameWorkCore.Data.Pattern
{
    public static class UnityHelper
    {
        /// <summary>The current work context; throws outside a request or task.</summary>
        public static global::Quantum.Framework.IWorkContext Instance =>
            global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext
            ?? throw new global::System.InvalidOperationException("There is no current work context.");
    }
}
