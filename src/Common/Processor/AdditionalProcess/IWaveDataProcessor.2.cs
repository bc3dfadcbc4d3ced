using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    /// <summary>
    /// 波次数据处理器
    /// </summary>
    public interface IWaveDataProcessor : IDataProcessor<v_shipping_detail_list>
    {
        /// <summary>
        /// Get-only. The ids come from the implementation, not from callers.
        /// </summary>
        List<string> DataShippingOrderIds { get; }

        /// <summary>
        /// 用于匹配波次可用商品库存
        /// </summary>
        /// <param name="invs"></param>
        void ExceuteAllocateInvs(List<vinventory> invs);

        /// <summary>
        /// 用于匹配波次超出部分补货库存分配的商品库存
        /// </summary>
        /// <param name="invs"></param>
        void ExceuteOverAllocateInvs(List<sku_replenishment> skuReps, List<vinventory> invs);
    }
}
