/*
 * Holds one inventory line with its ASN, SKU, lot, pack and nullable quantities; unlike
 * BomSkuInvInfo, LINE_ID here is a string.
 */
namespace SCM.WMS7.DTO.Infrastructure
{
    public class ListInventory
    {
        public string ASN { get; set; }
        public decimal? Actual_Qty { get; set; }
        public decimal? Available_Qty { get; set; }
        public string LINE_ID { get; set; }
        public string LOT { get; set; }
        public decimal? On_Hand_Qty { get; set; }
        public string PACK { get; set; }
        public string SKU_ID { get; set; }
    }
}
