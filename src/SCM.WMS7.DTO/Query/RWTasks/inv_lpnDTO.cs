/*
 * Describes one LPN's stock: its SKU, lot, batch, box, receipt, current and suggested locations,
 * and a nullable quantity.
 */
namespace SCM.WMS7.DTO.Query.RWTasks
{
    public class inv_lpnDTO
    {
        public string BATCH_NO { get; set; }
        public string BOX_NO { get; set; }
        public string IN_LOC { get; set; }
        public string LOT { get; set; }
        public string LPN { get; set; }
        public decimal? QTY { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SUGGEST_LOC { get; set; }
    }
}
