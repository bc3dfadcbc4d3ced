/*
 * Holds one BOM row tied to an LPN: its set quantities are all nullable decimals, and its status
 * is a non-nullable integer.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LpnBomEditDTO
    {
        public string BOM_ID { get; set; }
        public string LPN_ID { get; set; }
        public decimal? ALLOCATED_SET_QTY { get; set; }
        public string ASSEMBLY_PART_NAME { get; set; }
        public string BOM_NAME { get; set; }
        public decimal? COMPLETE_SET_QTY { get; set; }
        /// <summary>
        /// Non-nullable, so a missing value binds to 0 rather than null.
        /// </summary>
        public int COMPLETE_SET_STATUS { get; set; }
        public string LPN_BOM_UDF10 { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_SET_QTY { get; set; }
        public decimal? STOCKUP_SET_QTY { get; set; }
    }
}
