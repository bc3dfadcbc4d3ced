/*
 * Extends the shipping order detail inventory provider with setters for SKU replacement ratio info
 * and for the outbound common method object.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.InvProvide.ReUse;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.Inv.InvProvide
{
    public interface IShippingOrderDetailAllocateInvProvide : IShippingOrderDetailInvProvide
    {
        void SetSkuReplaceInfo(SkuReplaceRatioQty allocationInfo);
        void SetOutboundCommonMethod(OutboundCommonMethod commonMethod);
    }
}
