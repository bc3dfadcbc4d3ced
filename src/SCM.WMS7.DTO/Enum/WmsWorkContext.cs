using Quantum.Framework;

namespace SCM.WMS7.DTO.Enum
{
    /// <summary>The WMS work context of the running flow.</summary>
    public static class WmsWorkContext
    {
        /// <summary>The system name the WMS events are logged under.</summary>
        public const string WMS = "WMS";

        /// <summary>The work context of the running flow (request or task); null outside one.</summary>
        public static IWmsWorkContext GetCurrent()
        {
            return global::Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
        }
    }
}
