using Quantum.FrameWorkCore; 
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor
{
    /// <summary>
    /// Declares no members.
    /// </summary>
    public class ShippingWaveStockupProcessorBuilder
    {
    }
}
