/*
 * Holds the owner, SKU, pack and unit identifiers with location usage for grouping manual stock-up
 * lines; PACK_QTY is the one numeric field, and it is nullable.
 */
namespace SCM.WMS7.DTO.Query
{
    public class BatchManuaStockupGroupDTO
    {
        public string LOC_USAGE_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string UOM_ID { get; set; }
    }
}
