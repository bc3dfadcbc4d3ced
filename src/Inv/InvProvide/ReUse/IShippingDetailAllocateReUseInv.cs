/*
 * Per-order store of allocated stock: Init takes the order id, and AddInvs and GetInvs key rows by
 * rule detail and order line.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.InvProvide.ReUse;

/// <summary>
/// 暂存已分配库存 针对单条出库订单（不存在多线程问题）
/// </summary>
public interface IShippingDetailAllocateReUseInv
{
    public void Init(string shippingOrderId);

    public void AddInvs(allocate_rule_detail ruleDetail, shipping_order_detail detail, List<vinventory> invs);

    public List<vinventory> GetInvs(allocate_rule_detail ruleDetail, shipping_order_detail detail);
}
