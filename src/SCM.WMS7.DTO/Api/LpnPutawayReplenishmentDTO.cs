/*
 * One replenishment line toward TO_LOC with owner, SKU, pack and unit ids and nullable pack and
 * replenishment task quantities. EA_UOM_ID sits beside UOM_ID as a second unit id.
 */
namespace SCM.WMS7.DTO.Api
{
    public class LpnPutawayReplenishmentDTO
    {
        public string EA_UOM_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string REPLENISHMENT_ID { get; set; }
        public decimal? REP_TASK_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string TO_LOC { get; set; }
        public string UOM_ID { get; set; }
    }
}
