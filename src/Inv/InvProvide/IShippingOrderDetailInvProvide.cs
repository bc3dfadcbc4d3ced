/*
 * Base contract for stock providers tied to one shipping order line. Init takes the line, and
 * Detail exposes one. AllocateInv takes a rule, candidate rows and the remaining quantity by ref,
 * so it can change the caller's value.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Setting.AllocateRule;

namespace SCM.WMS7.Service.Inv.InvProvide;

/// <summary>
/// 出库订单动态分配最底层接口
/// </summary>
public interface IShippingOrderDetailInvProvide : IInvProvide, IHasLog
{
    shipping_order_detail Detail { get; }

    bool IsNeedAllocateInv { get; }

    void Init(shipping_order_detail detail);

    void FilterSameInv();

    void SetAllocateInv(bool isAllocateInv);

    void SetAllocateInfoList(Dictionary<allocate_rule_detail, string> allocateInfoList, string rotationRuleId, decimal surplusQty);

    void SetOutboundFunctionService(OutboundFunction function);

    List<vinventory> AllocateInv(allocate_rule_detail rule, List<vinventory> vinvenroryList, ref decimal surplusQty);
}
