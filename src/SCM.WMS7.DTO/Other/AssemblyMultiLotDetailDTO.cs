/*
 * One lot used by an assembly order: owner, SKU, lot and key lot, the assembly quantity and the
 * BOM used quantity, and a GUID.
 */
namespace SCM.WMS7.DTO.Other
{
    public class AssemblyMultiLotDetailDTO
    {
        public string ASSEMBLY_ID { get; set; }
        public decimal? ASSEMBLY_QTY { get; set; }
        public decimal? BOM_USED_QTY { get; set; }
        public string GUID { get; set; }
        public string KEY_LOT { get; set; }
        public string LOT { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
