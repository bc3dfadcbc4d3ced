/*
 * Bundles one InvTransferQueryDTO header with its InvTransferDetailQueryDTO rows as one feedback
 * payload.
 */
using SCM.WMS7.DTO.Query;
namespace SCM.WMS7.DTO.Api
{
    public class InvTransferFeedbackDTO
    {
        public InvTransferQueryDTO invTransfer { get; set; }
        public List<global::SCM.WMS7.DTO.Query.InvTransferDetailQueryDTO> invTransferDetail { get; set; }
    }
}
