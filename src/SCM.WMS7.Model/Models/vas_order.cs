/*
 * Maps the table vas_order, one header row per VAS_ORDER_ID, and lets the row act as a KPI order
 * through IWhKPIData. GetOrderId returns the key. IsMatch tests this single row against a dynamic
 * query: it wraps the row in a one-element array, turns that into an IQueryable, applies the
 * query's Where and asks Any. If the row satisfies the query, one element is left and it returns
 * true; otherwise the filtered sequence is empty and it returns false. The filter runs over this
 * one object, not over the table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table vas_order: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(VAS_ORDER_ID))]
    [Table("vas_order")]
    public partial class vas_order : global::SCM.WMS7.Model.WhKPIData.IWhKPIData
    {
        public string ALLOCATE_RULE_ID { get; set; }
        public string ASSEMBLY_ID { get; set; }
        public decimal? ASSEMBLY_QTY { get; set; }
        public string ASSEMBLY_STATUS { get; set; }
        /// <summary>
        /// CANCEL_QTY is a non-nullable decimal here but decimal? on vas_order_detail, so moving
        /// values between the two needs a default for null.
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
        /// <summary>
        /// QTY, TOTAL_VAS_QTY and TOTAL_VASED_QTY, like CANCEL_QTY, are non-nullable, so a NULL in
        /// them makes EF Core throw while loading. ASSEMBLY_QTY and DISASSEMBLY_QTY may be null.
        /// </summary>
        public decimal QTY { get; set; }
        public DateTime? REQUIRE_VAS_DATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        /// <summary>
        /// STOCKUP_STATUS_SC is int? here but a non-nullable int on vas_order_detail, so copying a
        /// header value down needs a default for null.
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
        /// Status appears twice, as the string VAS_STATUS and the int VAS_STATUS_SC. Nothing here
        /// keeps them in step, so code that changes one has to change the other itself.
        /// </summary>
        public string VAS_STATUS { get; set; }
        public int VAS_STATUS_SC { get; set; }
        public string VAS_TYPE { get; set; }
        public string VAS_UDF1 { get; set; }
        public string VAS_UDF2 { get; set; }
        public string VAS_UDF7 { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string VasOrderDetail { get; set; }
        public string WH_ID { get; set; }

        /// <summary>The order's id (a KPI order row).</summary>
        public string GetOrderId() => VAS_ORDER_ID;

        /// <summary>True when this row satisfies the query's conditions.</summary>
        public bool IsMatch(global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query)
            => global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(new[] { this }.AsQueryable(), query).Any();
    }
}
