/*
 * Looks up an ILoadDataProvide by order id, or creates one from a full OutReviewOrderIdInfo.
 */
using SCM.WMS7.DTO.Api.Request;

namespace SCM.WMS7.Service.Outbound.Review
{
    public interface ILoadDataProvideManager
    {
        ILoadDataProvide GetProvide(string orderId);

        ILoadDataProvide CreateProvide(OutReviewOrderIdInfo orderIdInfo);
    }
}
