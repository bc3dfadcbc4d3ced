/*
 * Maps assembly_order rows keyed by ASSEMBLY_ID, and also serves as a KPI data row. GetOrderId
 * hands back ASSEMBLY_ID. IsMatch wraps this one object in a one-element array, turns it into an
 * in-memory queryable, applies the dynamic query's Where, and reports whether any element
 * survives. The UPDATED_DATE it carries is NotMapped, so EF Core leaves it null on loaded rows. An
 * attribute pairs the entity with AssemblyOrderQueryDTO for mapping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table assembly_order: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ASSEMBLY_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.AssemblyOrderQueryDTO))]
    [Table("assembly_order")]
    public partial class assembly_order : global::SCM.WMS7.Model.WhKPIData.IWhKPIData
    {
        public DateTime? ACTUAL_PRODUCT_DATE { get; set; }
        public string ALLOCATE_RULE_ID { get; set; }
        public DateTime? ASSEMBLY_DATE { get; set; }
        /// <summary>
        /// The sole key and the value GetOrderId returns. The detail, pick, putaway and serial
        /// tables each carry a column of the same name.
        /// </summary>
        public string ASSEMBLY_ID { get; set; }
        public string ASSEMBLY_LOC { get; set; }
        public string ASSEMBLY_MODE { get; set; }
        public string ASSEMBLY_PUTAWAY_LOC { get; set; }
        public decimal? ASSEMBLY_QTY { get; set; }
        public string ASSEMBLY_REMARK { get; set; }
        /// <summary>
        /// An int and non-nullable, so a new order starts at status 0 unless set. In
        /// assembly_pick_detail the same name is a string, so comparing the two needs a conversion.
        /// </summary>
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
        /// Nullable here but a plain int in assembly_bom_detail, so a null must be replaced before
        /// the value is copied across.
        /// </summary>
        public int? STOCKUP_STATUS_SC { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public DateTime? UPDATED_DATE { get; set; }
        /// <summary>
        /// Mapped here, unlike on assembly_bom_detail, where WH_ID is NotMapped.
        /// </summary>
        public string WH_ID { get; set; }

        /// <summary>The order's id (a KPI order row).</summary>
        public string GetOrderId() => ASSEMBLY_ID;

        /// <summary>True when this row satisfies the query's conditions.</summary>
        public bool IsMatch(global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query)
            => global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(new[] { this }.AsQueryable(), query).Any();
    }
}
