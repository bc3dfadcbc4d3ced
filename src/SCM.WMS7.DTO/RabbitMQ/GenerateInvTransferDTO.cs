/*
 * Adds owner, QC result and receipt type strings to the members inherited from WmsApiJobDTO.
 */
namespace SCM.WMS7.DTO.RabbitMQ
{
    public class GenerateInvTransferDTO : global::SCM.WMS7.DTO.Edit.WmsApiJobDTO
    {
        public string OWNER_ID { get; set; }
        public string QC_RESULT_SC { get; set; }
        public string RECEIPT_TYPE_SC { get; set; }
    }
}
