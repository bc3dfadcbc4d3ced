/*
 * Holds one component line of a disassembly BOM with its quantities and rates.
 */
namespace SCM.WMS7.DTO.Query
{
    public class DisassemblyBomDetailQueryDTO
    {
        public decimal? BOM_QTY { get; set; }
        /// <summary>
        /// DIFF_RATE and SCRAP_RATE are non-nullable and read 0 when unset, while the three
        /// quantities may be null.
        /// </summary>
        public decimal DIFF_RATE { get; set; }
        public decimal? DISASSEMBLY_BOM_QTY { get; set; }
        public decimal? DISASSEMBLY_CONFIRM_QTY { get; set; }
        public string DISASSEMBLY_ID { get; set; }
        public string IS_MAIN_CONPONENT { get; set; }
        public decimal LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal SCRAP_RATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string WH_ID { get; set; }
    }
}
