/*
 * Declares the VAS order DTO: IDs, dates, quantities, status and type fields, assembly and
 * disassembly links, and user-defined fields. An unset non-nullable number reads 0 and an unset
 * nullable one reads null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// A vas_order row as the searches answer it: filled from the table by SearchVasOrder (GetQueryModeList&lt;vas_order, VasOrderQueryDTO&gt;) and GetVasOrderList (Map&lt;List&lt;vas_order&gt;, List&lt;VasOrderQueryDTO&gt;&gt;), so it carries the table's columns.
    /// </summary>
    public class VasOrderQueryDTO
    {
        public string ALLOCATE_RULE_ID { get; set; }
        public string ASSEMBLY_ID { get; set; }
        public decimal? ASSEMBLY_QTY { get; set; }
        public string ASSEMBLY_STATUS { get; set; }
        /// <summary>
        /// CANCEL_QTY, QTY, TOTAL_VASED_QTY and TOTAL_VAS_QTY are non-nullable decimals, so an
        /// order with none of them set reads 0 in each.
        /// </summary>
        public decimal CANCEL_QTY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DISASSEMBLY_ID { get; set; }
        public decimal? DISASSEMBLY_QTY { get; set; }
        public string DISASSEMBLY_STATUS { get; set; }
        public string EXTERNAL_VAS_ID { get; set; }
        public string IS_BILLING { get; set; }
        public string MANUFACTURE_PLAN_ID { get; set; }
        public string OMS_VAS_ID { get; set; }
        public string ORDER_FROM_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string PRODUCTION_LINE { get; set; }
        public decimal QTY { get; set; }
        public DateTime? REQUIRE_VAS_DATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        /// <summary>
        /// STOCKUP_STATUS_SC is int? while VAS_STATUS_SC is int, so only the stock-up status can be
        /// null.
        /// </summary>
        public int? STOCKUP_STATUS_SC { get; set; }
        public decimal TOTAL_VASED_QTY { get; set; }
        public decimal TOTAL_VAS_QTY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VAS_CLASS_TYPE { get; set; }
        public DateTime? VAS_DATE { get; set; }
        public string VAS_LOC { get; set; }
        public DateTime? VAS_ORDER_DATE { get; set; }
        public string VAS_ORDER_ID { get; set; }
        public string VAS_PUTAWAY_LOC { get; set; }
        public string VAS_REMARK { get; set; }
        /// <summary>
        /// VAS_STATUS is a string and VAS_STATUS_SC an int; they are separate properties, and
        /// nothing here keeps them in step.
        /// </summary>
        public string VAS_STATUS { get; set; }
        public int VAS_STATUS_SC { get; set; }
        public string VAS_TYPE { get; set; }
        public string VAS_UDF1 { get; set; }
        public string VAS_UDF2 { get; set; }
        public string VAS_UDF7 { get; set; }
        public string WH_ID { get; set; }
    }
}
