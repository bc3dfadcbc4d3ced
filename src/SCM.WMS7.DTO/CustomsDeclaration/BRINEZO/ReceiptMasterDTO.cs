/*
 * Identifies a receipt by its identifier alone.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.BRINEZO
{
    public class ReceiptMasterDTO
    {
        public string RECEIPT_ID { get; set; }
    }
}
