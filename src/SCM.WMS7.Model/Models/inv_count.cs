/*
 * Maps inventory count headers to the inv_count table keyed by INVCOUNT_ID, and pairs them with
 * InvCountQueryDTO through the EfEntityToDtoMapping attribute. Through IWhKPIData the same object
 * also serves as a KPI order row: GetOrderId returns INVCOUNT_ID unchanged, and IsMatch wraps this
 * single row in an array, turns it into an in-memory IQueryable, applies the framework's dynamic
 * Where with the given QueryModel and reports whether anything remains. IsMatch is therefore true
 * exactly when this row passes the filter, and it is evaluated afresh on every call against the
 * object's current values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_count: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(INVCOUNT_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.InvCountQueryDTO))]
    [Table("inv_count")]
    public partial class inv_count : global::SCM.WMS7.Model.WhKPIData.IWhKPIData
    {
        public string ADJUST_TYPE { get; set; }
        public string AREA_ID { get; set; }
        public string ASSIGN_BY { get; set; }
        public DateTime? ASSIGN_DATE { get; set; }
        public string CONSTRAINT_ID { get; set; }
        public string COUNT_ROTATION_RULE_ID { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public DateTime? DYNAMIC_END_DATE { get; set; }
        public DateTime? DYNAMIC_START_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        public string FROM_LOC { get; set; }
        public string FROM_SKU_ID { get; set; }
        public DateTime? INVCOUNT_DATE { get; set; }
        public string INVCOUNT_DETAIL_ID { get; set; }
        /// <summary>
        /// Sole key column; WH_ID is not part of it, so one INVCOUNT_ID cannot repeat in another
        /// warehouse, and the string must be set before insert because EF Core generates no string
        /// keys by convention.
        /// </summary>
        public string INVCOUNT_ID { get; set; }
        public string INVCOUNT_MODE_SC { get; set; }
        public string INVCOUNT_PATTERN_SC { get; set; }
        public DateTime? INVCOUNT_REQUEST_DATE { get; set; }
        public string INVCOUNT_RULE_ID { get; set; }
        /// <summary>
        /// Non-nullable int, so a new header starts at status 0 until assigned.
        /// </summary>
        public int INVCOUNT_STATUS_SC { get; set; }
        public string INVCOUNT_TYPE_SC { get; set; }
        /// <summary>
        /// A plain string that holds the same kind of value as the inv_count_plan key, though no
        /// relation is declared on it in this class.
        /// </summary>
        public string INV_COUNT_PLAN_ID { get; set; }
        public string INV_COUNT_PLAN_NAME { get; set; }
        public string INV_COUNT_REMARK { get; set; }
        public string INV_COUNT_UDF1 { get; set; }
        public string INV_COUNT_UDF10 { get; set; }
        public string INV_COUNT_UDF2 { get; set; }
        public string INV_COUNT_UDF3 { get; set; }
        public string INV_COUNT_UDF4 { get; set; }
        public string INV_RANDOM_COUNT_RULE_ID { get; set; }
        public string IS_BILLING { get; set; }
        /// <summary>
        /// A decimal rather than a string like the other IS_ columns, so it is stored and compared
        /// as a number.
        /// </summary>
        public decimal IS_BLIND_COUNT { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string IS_GEN_INBOUND { get; set; }
        public string IS_GEN_OUTBOUND { get; set; }
        public string IS_INV_INVENTORY { get; set; }
        public string IS_OTHER_SKU { get; set; }
        public string IS_REC_COUNT { get; set; }
        public string IS_SUCTION_TRAY { get; set; }
        public string LOC { get; set; }
        public string LOC_ABC { get; set; }
        public string LOC_CATEGORY_SC { get; set; }
        public string LOC_FLOOR { get; set; }
        public string LOC_USAGE_SC { get; set; }
        /// <summary>
        /// LOT_ATTR01 to LOT_ATTR25 are strings, LOT_ATTR26 and 27 are DateTime?, and LOT_ATTR28 to
        /// 30 are decimal?, so a query on the last five compares dates or numbers rather than text.
        /// </summary>
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LOT_ATTR06 { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR08 { get; set; }
        public string LOT_ATTR09 { get; set; }
        public string LOT_ATTR10 { get; set; }
        public string LOT_ATTR11 { get; set; }
        public string LOT_ATTR12 { get; set; }
        public string LOT_ATTR13 { get; set; }
        public string LOT_ATTR14 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string LOT_ATTR16 { get; set; }
        public string LOT_ATTR17 { get; set; }
        public string LOT_ATTR18 { get; set; }
        public string LOT_ATTR19 { get; set; }
        public string LOT_ATTR20 { get; set; }
        public string LOT_ATTR21 { get; set; }
        public string LOT_ATTR22 { get; set; }
        public string LOT_ATTR23 { get; set; }
        public string LOT_ATTR24 { get; set; }
        public string LOT_ATTR25 { get; set; }
        public DateTime? LOT_ATTR26 { get; set; }
        public DateTime? LOT_ATTR27 { get; set; }
        public decimal? LOT_ATTR28 { get; set; }
        public decimal? LOT_ATTR29 { get; set; }
        public decimal? LOT_ATTR30 { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SERVICE_TYPE { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_CLASS_ID2 { get; set; }
        public string SKU_GROUP { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string STORAGE_LOCATION { get; set; }
        /// <summary>
        /// Non-nullable, unlike UN_COMPLETE_COUNT, so a NULL in this column cannot be loaded, and a
        /// new header counts 0 tasks until set.
        /// </summary>
        public int TASK_COUNT { get; set; }
        public string TO_LOC { get; set; }
        public string TO_SKU_ID { get; set; }
        public string TRANS_TYPE_SC { get; set; }
        public decimal? UN_COMPLETE_COUNT { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
        public string WH_ID { get; set; }
        public string ZONE_ID { get; set; }

        /// <summary>The order's id (a KPI order row).</summary>
        public string GetOrderId() => INVCOUNT_ID;

        /// <summary>True when this row satisfies the query's conditions.</summary>
        public bool IsMatch(global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query)
            => global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(new[] { this }.AsQueryable(), query).Any();
    }
}
