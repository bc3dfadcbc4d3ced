/*
 * Declares a fluent builder for stockup inventory providers on one shipping order detail. Init and
 * each setter return the factory so calls chain, and Build returns the result as an IInvProvide.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.InvProvide
{
    public interface IShippingOrderDetailStockupInvProvideFactory
    {
        IShippingOrderDetailStockupInvProvideFactory Init(shipping_order_detail detail);
        IShippingOrderDetailStockupInvProvideFactory SetOutboundFunctionService(OutboundFunction function);

        /// <summary>
        /// Takes the same allocation info, rotation rule id, pack id and surplus arguments as the
        /// allocate factory's version.
        /// </summary>
        IShippingOrderDetailStockupInvProvideFactory SetAllocateInfoList(Dictionary<allocate_rule_detail, string> allocateInfoList, string rotationRuleId, string packId, decimal surplus);
        IShippingOrderDetailStockupInvProvideFactory SetOtherStockups(List<shipping_stockup_detail> otherStockupInfo);

        IShippingOrderDetailStockupInvProvideFactory SetStockRuleTrackFields(List<string> stockupfields);
        IShippingOrderDetailStockupInvProvideFactory SetLogList(List<string> logList);
        IInvProvide Build();
        IShippingOrderDetailStockupInvProvideFactory SetSkuReplaceInfo(SkuReplaceRatioQty allocationInfo);
    }
}
