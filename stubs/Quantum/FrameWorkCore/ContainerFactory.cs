// Stand-in for the maker's framework (Quantum.FrameWorkCore), which can't be had: the container of the running
// flow (its current WMS work context).
namespace Quantum.FrameWorkCore
{
    public static class ContainerFactory
    {
        /// <summary>The current WMS work context; null outside a request or task.</summary>
        public static global::Quantum.Framework.IWmsWorkContext GetContainer()
        {
            return global::Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<global::Quantum.Framework.IWmsWorkContext>();
        }
    }
}
