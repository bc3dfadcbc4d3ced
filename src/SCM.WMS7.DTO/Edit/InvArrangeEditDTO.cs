/*
 * Holds an inventory arrange header: owner, warehouse, count and quantity totals, confirmation
 * data, and an int ARRANGE_STATUS that reads 0 when unset.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class InvArrangeEditDTO
    {
        public string ARRANGE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string WH_ID { get; set; }
        public decimal? ARRANGE_COUNT { get; set; }
        public decimal? ARRANGE_QTY { get; set; }
        public int ARRANGE_STATUS { get; set; }
        public string CONFIRM_BY { get; set; }
        public System.DateTime? CONFIRM_DATE { get; set; }
        public string OWNER_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
    }
}
