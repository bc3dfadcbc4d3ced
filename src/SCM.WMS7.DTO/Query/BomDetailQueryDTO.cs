/*
 * Holds one BOM component line: component SKU and name, quantity, scrap and difference rates,
 * sequence, tag and order numbers, and three flags.
 */
namespace SCM.WMS7.DTO.Query
{
    public class BomDetailQueryDTO
    {
        public string BOM_ID { get; set; }
        /// <summary>
        /// BOM_QTY, LINE_ID and SEQ_NO are non-nullable and read 0 when unset; DIFF_RATE and
        /// SCRAP_RATE are nullable.
        /// </summary>
        public decimal BOM_QTY { get; set; }
        public string COMPONENT_SKU_ID { get; set; }
        public decimal? DIFF_RATE { get; set; }
        public decimal? SCRAP_RATE { get; set; }
        public string COMPONENT_SKU_NAME { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string IS_CHECK_COMPLETE_SET { get; set; }
        public string IS_INHERIT_LOT { get; set; }
        public string IS_MAIN_CONPONENT { get; set; }
        public decimal LINE_ID { get; set; }
        public string ORDER_NO { get; set; }
        public string OWNER_ID { get; set; }
        public decimal SEQ_NO { get; set; }
        public string SKU_ID { get; set; }
        public string TAG_NO { get; set; }
    }
}
