/*
 * Extends the allocate detail process with Init, which binds one production_stockup_detail.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    /// <summary>
    /// 根据备货生产出库分配处理类
    /// </summary>
    public interface IStockupGenerateShippingAllocateDetailProcess : IGenerateShippingAllocateDetailProcess
    {
        void Init(production_stockup_detail stockup);
    }
}
