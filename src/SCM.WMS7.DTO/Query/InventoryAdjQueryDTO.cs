namespace SCM.WMS7.DTO.Query
{
    public class InventoryAdjQueryDTO
    {
        public decimal? ADJ_QTY { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal DIFF_QTY { get; set; }
        public decimal INV_QTY { get; set; }
    }
}
