/*
 * Summarizes one arrangement for a warehouse and owner, with its count and quantity, status and
 * confirmation stamp.
 */
namespace SCM.WMS7.DTO.Query
{
    public class InvArrangeQueryDTO
    {
        public decimal? ARRANGE_COUNT { get; set; }
        public string ARRANGE_ID { get; set; }
        public decimal? ARRANGE_QTY { get; set; }
        /// <summary>
        /// ConvertValue ties this int status to IConvertSysCode under the InvArrangeStatus code
        /// list.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "InvArrangeStatus")]
        public int ARRANGE_STATUS { get; set; }
        public string CONFIRM_BY { get; set; }
        public DateTime? CONFIRM_DATE { get; set; }
        public string OWNER_ID { get; set; }
        public string OWNER_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
