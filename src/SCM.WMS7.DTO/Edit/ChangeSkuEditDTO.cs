/*
 * Request to move CHANGE_QTY from one receipt's LPN line to a line of another receipt under a new
 * SKU.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ChangeSkuEditDTO
    {
        public decimal CHANGE_QTY { get; set; }
        public string FROM_RECEIPT_ID { get; set; }
        public string LPN_LINE_ID { get; set; }
        public decimal TO_LINE_ID { get; set; }
        public string TO_RECEIPT_ID { get; set; }
        public string TO_SKU_ID { get; set; }
    }
}
