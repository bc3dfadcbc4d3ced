namespace SCM.WMS7.DTO.Api
{
    /// <summary>A transfer request whose fields InvTransferProcessor.Init copies one by one onto InvTransferEditDTO (mapped onto no entity, filled from no table).</summary>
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
