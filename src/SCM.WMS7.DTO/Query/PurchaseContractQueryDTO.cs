/*
 * Purchase contract line fields: the purchase, appointment and current send quantities, the
 * appointment status, a closed flag, and delivery and update details, keyed by CGHTQDID.
 */
namespace SCM.WMS7.DTO.Query
{
    public class PurchaseContractQueryDTO
    {
        public decimal APPOINTMENT_QTY { get; set; }
        public int APPOINTMENT_STATUS { get; set; }
        public string CGHTQDID { get; set; }
        public decimal CURRENT_SEND_QTY { get; set; }
        public DateTime? DELIVERED_DATE { get; set; }
        public string IS_CLOSED { get; set; }
        public decimal PURCHASE_QTY { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
