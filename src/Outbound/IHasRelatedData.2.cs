/*
 * Declares a setter that hands shipping order related data to an implementer.
 */
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Outbound
{
    public interface IHasRelatedData
    {
        void SetRelatedData(ShippingOrderRelatedData relatedData);
    }
}
