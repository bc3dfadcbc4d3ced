/*
 * Carries the SKU, owner, pack and receipt ID, together with a receipt date and a first receipt
 * date that are both nullable.
 */
using System;
namespace SCM.WMS7.DTO.Query
{
    public class LotAttributeApiDTO
    {
        public DateTime? FIRST_RECEIPT_DATE { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
