/*
 * A command processor for serial number review, set up with a manual packing request, cached
 * shipping order data and a SKU id.
 */
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia.SerialNoReview
{
   public interface ISerialNoReviewProcessor : ICommandProcessor
    {

        void Init(OutReviewManualPackingRequestDTO manualPacking, CacheShippingOrderRelatedData shippingRelatedData, string skuID);
    }
}
