/*
 * Init takes key fields, an owner and sku ids; quantities are then read per sku and unique key,
 * and detail rows per sku.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.Inv
{
    /// <summary>
    /// sku 级别预分配库存类
    /// </summary>
    public interface ISkuPreAllocateInv
    {
        void Init(List<string> uniqueKeyFields, string ownerId, List<string> skuIds);

        decimal GetPreAllocatedQty(string skuId, string uniqueKey);

        List<shipping_preallocate_detail> GetSkuDetails(string skuId);
    }
}
