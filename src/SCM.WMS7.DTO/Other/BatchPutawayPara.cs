/*
 * One batch putaway line: receipt, line, external id, owner, SKU, LPN, case, target location and
 * quantity, with its lot attributes.
 */
using SCM.WMS7.DTO.Query;
namespace SCM.WMS7.DTO.Other
{
    public class BatchPutawayPara
    {
        public string CASE_ID { get; set; }
        public string EXTERNAL_ID { get; set; }
        public string LINE_ID { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// PUTAWAY_QTY and LINE_ID are held as strings, not numbers.
        /// </summary>
        public string PUTAWAY_QTY { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_ID { get; set; }
        public string TO_LOC { get; set; }
        public LotAttributeDTO skulot { get; set; }
    }
}
