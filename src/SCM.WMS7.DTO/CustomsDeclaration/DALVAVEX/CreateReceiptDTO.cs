/*
 * Gives the fields for a receipt for one SKU and owner; EXPECTED_QTY is not nullable, so it
 * defaults to zero.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.DALVAVEX
{
    public class CreateReceiptDTO
    {
        public decimal EXPECTED_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string RECEIPT_TYPE_SC { get; set; }
        public string R_UDF13 { get; set; }
        public string SKU_ID { get; set; }
    }
}
