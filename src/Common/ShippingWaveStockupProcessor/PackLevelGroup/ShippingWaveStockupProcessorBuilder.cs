using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor.PackLevelGroup
{
    /// <summary>
    /// Has no members, so it builds nothing yet.
    /// </summary>
    public class ShippingWaveStockupProcessorBuilder
    {
    }
}
