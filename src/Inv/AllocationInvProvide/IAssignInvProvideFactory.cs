/*
 * Declares a factory that returns allocation inventory providers and, through a separate setter,
 * accepts a stockup inventory source.
 */
using SCM.WMS7.DTO.Response.Component;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Inv;

namespace SCM.WMS7.Service.Inv.AllocationInvProvide
{
    public interface IAssignInvProvideFactory
    {
        IAllocationInvProvide CreateProvide();
        void SetStockupInv(ISkuStockupInv skuStockupInv);
    }
}
