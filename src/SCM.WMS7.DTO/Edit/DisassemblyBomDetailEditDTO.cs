/*
 * Holds one BOM component line of a disassembly: the SKU and its owner, the BOM and disassembly
 * quantities, and IS_MAIN_CONPONENT kept as a string.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class DisassemblyBomDetailEditDTO
    {
        public decimal? BOM_QTY { get; set; }
        public decimal? DISASSEMBLY_BOM_QTY { get; set; }
        public string DISASSEMBLY_ID { get; set; }
        public string IS_MAIN_CONPONENT { get; set; }
        public decimal LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
