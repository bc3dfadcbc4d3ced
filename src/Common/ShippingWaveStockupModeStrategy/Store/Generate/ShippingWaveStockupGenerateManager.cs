using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.Applications;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate
{
    /// <summary>
    /// Has no members, only an empty constructor.
    /// </summary>
    public class ShippingWaveStockupGenerateManager
    {
        public ShippingWaveStockupGenerateManager()
        {
        }
    }
}
