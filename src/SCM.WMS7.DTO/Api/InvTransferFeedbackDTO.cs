using SCM.WMS7.DTO.Query;
namespace SCM.WMS7.DTO.Api
{
    public class InvTransferFeedbackDTO
    {
        public InvTransferQueryDTO invTransfer { get; set; }
        public string invTransferDetail { get; set; }
    }
}
