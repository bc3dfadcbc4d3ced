/*
 * Contract for updating a shipping order's status from a work context and cached data related to
 * the order.
 */
using Quantum.Framework;
using SCM.WMS7.Service.Common.Cache;
namespace SCM.WMS7.DTO.CustomsDeclaration.MIBENEX
{
    public interface IFlow
    {
        void UpdateShippingOrderStatus(IWmsWorkContext unity, CacheShippingOrderRelatedData cacheShippingOrderRelatedData);
    }
}
