/*
 * Request parameters for a barcode analysis API call: the barcode plus owner and warehouse IDs,
 * typed as ICallApiRequest.
 */
using Quantum.Applications.Infrastructure.DataValue.DTO;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.DTO.Api
{
    public class BarcodeAnalysisApiParams : ICallApiRequest
    {
        public string Barcode { get; set; }
        public string OwnerId { get; set; }
        public string WhGid { get; set; }
    }
}
