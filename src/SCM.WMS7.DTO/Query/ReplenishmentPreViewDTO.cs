/*
 * Holds one row of a replenishment preview. It names the SKU and owner, the source inventory key
 * and lot, and the target location with its limits and layout. It also carries the quantities and
 * box counts, the outbound order, wave, batch and task it relates to, and any error text. The
 * class has no logic. The two inventory lists and the nested key, lot and setting objects are null
 * until someone assigns them.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ReplenishmentPreViewDTO
    {
        public string ALLO_STRATEGY { get; set; }
        public List<vinventory> ASSIGN_INVS { get; set; }
        /// <summary>
        /// AVAILABLE_BOX, CASE_QTY, REP_BOX and REP_TASK_BOX are non-nullable decimals that read 0
        /// when unset. AVAILABLE_QTY, REP_QTY and REP_TASK_QTY are nullable, so a row can show 0
        /// boxes while its quantity is null.
        /// </summary>
        public decimal AVAILABLE_BOX { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal? CASE_FINISHED_QTY { get; set; }
        public decimal CASE_QTY { get; set; }
        public string DISPATCH_HEADER_ID { get; set; }
        public decimal? DN_FINISHED_QTY { get; set; }
        public decimal? DN_ORDER_QTY { get; set; }
        /// <summary>
        /// Error and ErrorMsg are two separate strings, and nothing here keeps them in step.
        /// </summary>
        public string Error { get; set; }
        public string ErrorMsg { get; set; }
        public InvKey FROM_INV_KEY { get; set; }
        public string FROM_LOC_USAGE { get; set; }
        public LotAttributeDTO FROM_LOT { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOC_GROUP { get; set; }
        /// <summary>
        /// LOC_MAX_QTY, LOC_MIN_QTY and MAX_WHOLE_QTY are nullable, and nothing here checks that
        /// the minimum stays below the maximum.
        /// </summary>
        public decimal? LOC_MAX_QTY { get; set; }
        public decimal? LOC_MIN_QTY { get; set; }
        public string LOC_PACK_LEVEL { get; set; }
        public string LOC_REGION { get; set; }
        public string LOC_ZONE { get; set; }
        public string LPN_PACK_ID { get; set; }
        public decimal? MAX_WHOLE_QTY { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string OUT_BOUND_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string PACTH_NO { get; set; }
        public decimal? PIECE_FINISHED_QTY { get; set; }
        public decimal? PIECE_ORDER_QTY { get; set; }
        /// <summary>
        /// A non-nullable decimal defaulting to 0, held apart from the string PRIPRITY below.
        /// </summary>
        public decimal PRIORITY_LEVEL { get; set; }
        public string PRIPRITY { get; set; }
        public string RECEIPT_LPN_ID { get; set; }
        public string REPLENISHMENT_BATCH { get; set; }
        public decimal REP_BOX { get; set; }
        public decimal? REP_QTY { get; set; }
        public decimal REP_TASK_BOX { get; set; }
        public decimal? REP_TASK_QTY { get; set; }
        /// <summary>
        /// A bool, so it is false unless set.
        /// </summary>
        public bool RESTRICT_MATCH_REP_TASK { get; set; }
        public string SALES_TYPE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public decimal? SKU_REP_LINE_ID { get; set; }
        public string SO_DETAIL_NO { get; set; }
        public string STOCKUP_DIFFERENT_FIELD { get; set; }
        public string STRATA_GROUP { get; set; }
        public string STRATA_ID { get; set; }
        public string TASK_FUNC_TYPE_ID { get; set; }
        public string TASK_TYPE { get; set; }
        /// <summary>
        /// Uses the same vinventory type as ASSIGN_INVS, written with its full name.
        /// </summary>
        public List<SCM.WMS7.Model.Models.vinventory> TO_LOC_INVS { get; set; }
        public string TO_LOC_PLACEHOLDER { get; set; }
        public string TO_LOC_USAGE { get; set; }
        public UDFSettingDTO UDfSetting { get; set; }
        public string WAVE_ID { get; set; }
        public decimal? SEQ_NO { get; set; }
    }
}
