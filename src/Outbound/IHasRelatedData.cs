/*
 * Lets an object receive a shipping order's ShippingOrderRelatedData.
 */
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Outbound;

/// <summary>
/// 出库订单关联对象数据
/// </summary>
public interface IHasRelatedData
{
    void SetRelatedData(ShippingOrderRelatedData relatedData);
}
