/*
 * Each instance holds one assembly order header. It carries the finished SKU and owner and the
 * quantity to assemble, along with the required, scheduled and actual dates. It also holds the
 * assembly and putaway locations, the allocation rule, the OMS order and line and manufacture plan
 * links, billing, sync and consumables flags, status codes and a few user fields.
 */
using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// An assembly_order row as the searches answer it: filled from the table by SearchAssemblyOrder (GetQueryModeList&lt;assembly_order, AssemblyOrderQueryDTO&gt;) and Map&lt;assembly_order, AssemblyOrderQueryDTO&gt; (CylaTro, AlreLia, Sony), so it carries the table's columns.
    /// </summary>
    public class AssemblyOrderQueryDTO
    {
        public DateTime? ACTUAL_PRODUCT_DATE { get; set; }
        public string ALLOCATE_RULE_ID { get; set; }
        public DateTime? ASSEMBLY_DATE { get; set; }
        public string ASSEMBLY_ID { get; set; }
        public string ASSEMBLY_LOC { get; set; }
        public string ASSEMBLY_MODE { get; set; }
        public string ASSEMBLY_PUTAWAY_LOC { get; set; }
        public decimal? ASSEMBLY_QTY { get; set; }
        public string ASSEMBLY_REMARK { get; set; }
        /// <summary>
        /// ASSEMBLY_STATUS is an int tagged with the ConvertValue attribute naming IConvertSysCode
        /// and the key AssemblyStatus, so the numeric code is handed to that converter under that
        /// key; being non-nullable it reads 0 when unset.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "AssemblyStatus")]
        public int ASSEMBLY_STATUS { get; set; }
        public string ASSEMBLY_UDF1 { get; set; }
        public string ASSEMBLY_UDF2 { get; set; }
        public string ASSEMBLY_UDF3 { get; set; }
        public string ASSEMBLY_UDF7 { get; set; }
        public string CREATED_BY { get; set; }
        public string EXTERNAL_ASSEMBLY_ID { get; set; }
        public string IS_BILLING { get; set; }
        public string IS_CONSUMABLES_OVER_ALLOCATE { get; set; }
        public string IS_EDI_SYNC { get; set; }
        public string MANUFACTURE_PLAN_ID { get; set; }
        /// <summary>
        /// OMS_LINE_ID is nullable and OMS_ORDER_ID is a string, so both stay null when an order
        /// carries no OMS link.
        /// </summary>
        public decimal? OMS_LINE_ID { get; set; }
        public string OMS_ORDER_ID { get; set; }
        public string ORDER_FROM_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string PRODUCTION_LINE { get; set; }
        public DateTime? REQUIRE_ASSEMBLY_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        /// <summary>
        /// STOCKUP_STATUS_SC is a nullable int, so null here means no value, distinct from 0.
        /// </summary>
        public int? STOCKUP_STATUS_SC { get; set; }
        public string WH_ID { get; set; }
    }
}
