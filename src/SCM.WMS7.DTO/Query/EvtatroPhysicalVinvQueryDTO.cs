/*
 * Carries one physical inventory row for a SKU and owner. It includes the pack, the unit of
 * measure, two levels of SKU class, and lot attributes 03 and 04.
 */
namespace SCM.WMS7.DTO.Query
{
    public class EvtatroPhysicalVinvQueryDTO
    {
        /// <summary>
        /// AVAILABLEQTY may be null, but INV_QTY is a non-nullable decimal, so it is 0 on a new
        /// instance.
        /// </summary>
        public decimal? AVAILABLEQTY { get; set; }
        public decimal INV_QTY { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public string PACK_NAME { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_CLASS_ID2 { get; set; }
        public string SKU_CLASS_NAME { get; set; }
        public string SKU_CLASS_NAME2 { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UOM_ID { get; set; }
        public string UOM_NAME { get; set; }
    }
}
