/*
 * Request parameters for a serial analysis API call: a serial number and a warehouse ID.
 */
using Quantum.Applications.Infrastructure.DataValue.DTO;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.DTO.Api
{
    public class SerialAnalysisApiParams : ICallApiRequest
    {
        public string SerialNo { get; set; }
        public string WhGid { get; set; }
    }
}
