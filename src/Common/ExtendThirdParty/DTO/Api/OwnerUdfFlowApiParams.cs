/*
 * Request parameters for an owner UDF flow API call: an order ID and a warehouse ID.
 */
using Quantum.Applications.Infrastructure.DataValue.DTO;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.DTO.Api
{
    public class OwnerUdfFlowApiParams : ICallApiRequest
    {
        public string OrderId { get; set; }
        public string WhGid { get; set; }
    }
}
