using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Consumables.ConsumablesGenerate
{
    /// <summary>
    /// Holds the work context only; it declares no creation method.
    /// </summary>
    public class ConsumablesGenerateFactory : IConsumablesGenerateFactory
    {
        IWmsWorkContext context;

        public ConsumablesGenerateFactory(IWmsWorkContext context)
        {
            this.context = context;
        }
    }
}
