/*
 * Carries one disassembly order header: the BOM and SKU being taken apart, planned and required
 * dates, and where it runs and puts away. It also holds quantities through allocation, stock-up,
 * picking and confirm, plus status codes, source and order links. Each value is a bare get/set
 * property, so no rule between them holds unless callers keep it.
 */
using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// A disassembly_order row as the searches answer it: filled from the table by SearchDisassemblyOrder (GetQueryModeList&lt;disassembly_order, DisassemblyOrderQueryDTO&gt;) and Map&lt;List&lt;disassembly_order&gt;, List&lt;DisassemblyOrderQueryDTO&gt;&gt; (Sony), so it carries the table's columns.
    /// </summary>
    public class DisassemblyOrderQueryDTO
    {
        /// <summary>
        /// ALLOCATED_QTY and DISASSEMBLY_CONFIRM_QTY are plain decimals that read 0 when unset,
        /// while DISASSEMBLY_QTY, PICKED_QTY and STOCKUP_QTY are nullable.
        /// </summary>
        public decimal ALLOCATED_QTY { get; set; }
        public string ALLOCATE_RULE_ID { get; set; }
        public string BOM_ID { get; set; }
        public string BOM_NAME { get; set; }
        public string BOM_PIC_URL { get; set; }
        public DateTime? CREATE_TIME { get; set; }
        public string CREATE_USER { get; set; }
        /// <summary>
        /// DETAILS is a single string, not a list of lines.
        /// </summary>
        public string DETAILS { get; set; }
        public string DEVANNING_ORDER_ID { get; set; }
        public decimal DISASSEMBLY_CONFIRM_QTY { get; set; }
        public DateTime? DISASSEMBLY_DATE { get; set; }
        public string DISASSEMBLY_ID { get; set; }
        public string DISASSEMBLY_LOC { get; set; }
        public string DISASSEMBLY_MODE { get; set; }
        public string DISASSEMBLY_PUTAWAY_LOC { get; set; }
        public decimal? DISASSEMBLY_QTY { get; set; }
        public string DISASSEMBLY_REMARK { get; set; }
        /// <summary>
        /// DISASSEMBLY_STATUS is an int tied through ConvertValue to IConvertSysCode under the
        /// DisassemblyStatus key; unset, it reads 0.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "DisassemblyStatus")]
        public int DISASSEMBLY_STATUS { get; set; }
        public string DISASSEMBLY_UDF1 { get; set; }
        public string DISASSEMBLY_UDF2 { get; set; }
        public string DISASSEMBLY_UDF7 { get; set; }
        public string EXTERNAL_DISASSEMBLY_ID { get; set; }
        public string IS_BILLING { get; set; }
        public string IS_EDI_SYNC { get; set; }
        public string MANUFACTURE_PLAN_ID { get; set; }
        public decimal? OMS_LINE_ID { get; set; }
        public string OMS_ORDER_ID { get; set; }
        public string ORDER_CATEGORY { get; set; }
        public string ORDER_FROM_SC { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PRODUCTION_LINE { get; set; }
        public DateTime? REQUIRE_DISASSEMBLY_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        /// <summary>
        /// STOCKUP_STATUS_SC is a nullable int, so unlike DISASSEMBLY_STATUS it can hold no value.
        /// </summary>
        public int? STOCKUP_STATUS_SC { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
