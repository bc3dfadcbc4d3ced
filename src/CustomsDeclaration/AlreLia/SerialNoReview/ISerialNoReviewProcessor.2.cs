/*
 * Declares a command processor that adds an Init step to ICommandProcessor. Init takes a manual
 * packing request, cached shipping-order data and a SKU id.
 */
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia.SerialNoReview
{
    public interface ISerialNoReviewProcessor : ICommandProcessor
    {
        void Init(OutReviewManualPackingRequestDTO manualPacking, CacheShippingOrderRelatedData shippingRelatedData, string skuID);
    }
}
