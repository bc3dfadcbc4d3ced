namespace SCM.WMS7.DTO.Query
{
    public class BomDetailQueryDTO
    {
        public string BOM_ID { get; set; }
        public decimal BOM_QTY { get; set; }
        public string COMPONENT_SKU_ID { get; set; }
        public decimal? DIFF_RATE { get; set; }
        public decimal? SCRAP_RATE { get; set; }
    }
}
