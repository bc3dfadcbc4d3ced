namespace SCM.WMS7.DTO.Api
{
    public class InvTransferDTO
    {
        public string externalTransferId { get; set; }
        public string externalTransferId2 { get; set; }
        public string ownerId { get; set; }
        public string serviceType { get; set; }
        public string transferModeSc { get; set; }
        public string transferReasonSc { get; set; }
        public string transferTypeSc { get; set; }
    }
}
