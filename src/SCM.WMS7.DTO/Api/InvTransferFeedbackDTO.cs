namespace SCM.WMS7.DTO.Api
{
    public class InvTransferFeedbackDTO
    {
        public string invTransfer { get; set; }
        public string invTransferDetail { get; set; }
    }
}
