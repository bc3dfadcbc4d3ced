/*
 * Adds to the allocate-detail generator an Init that takes one production stock-up detail.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    public interface IStockupGenerateShippingAllocateDetailProcess : IGenerateShippingAllocateDetailProcess
    {
        void Init(production_stockup_detail stockup);
    }
}
