using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.Inv
{
    /// <summary>
    /// SKU预分配（出库预约库存）
    /// </summary>
    public interface ISkuPreAllocateInv
    {
        /// <summary>
        /// 初始化
        /// </summary>
        void Init(List<string> uniqueKeyFields, string ownerId, List<string> skuIds);

        /// <summary>
        /// 获取预分配的数量
        /// </summary>
        decimal GetPreAllocatedQty(string skuId, string uniqueKey);

        /// <summary>
        /// 获取SKU明细
        /// </summary>
        List<shipping_preallocate_detail> GetSkuDetails(string skuId);
    }
}
