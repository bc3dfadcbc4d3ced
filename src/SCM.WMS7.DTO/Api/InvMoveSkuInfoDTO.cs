/*
 * One SKU on an LPN at LOC, with a nullable LPN quantity and a nullable move quantity.
 */
namespace SCM.WMS7.DTO.Api
{
    public class InvMoveSkuInfoDTO
    {
        public string LPN_ID { get; set; }
        public decimal? LPN_SKU_QTY { get; set; }
        public decimal? MOVE_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string LOC { get; set; }
    }
}
