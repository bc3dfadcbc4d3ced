/*
 * Summarizes stock per owner and SKU: SKU descriptive fields, pack and unit names, and totals for
 * inventory, allocated, picked, put away, held, safety, planned, stockup and requisition
 * quantities, with case pack size.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VInvSkuQueryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string B_UDF1 { get; set; }
        public decimal? CASE_PACK_QTY { get; set; }
        public decimal? HOLD_QTY { get; set; }
        /// <summary>
        /// INV_QTY is the only non-nullable quantity and reads 0 when unset; the others stay null.
        /// </summary>
        public decimal INV_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string OWNER_NAME { get; set; }
        public string PACK_NAME { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? PRODUCTION_REQUISITION_QTY { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
        public decimal? SAFETY_INV_QTY { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_COLOR { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_NAME2 { get; set; }
        public string SKU_SPEC { get; set; }
        public string SKU_STYLE { get; set; }
        public decimal? SO_PLAN_QTY { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public string UOM_ID { get; set; }
        public string UOM_NAME { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// INVENTORY_CASE is set on its own; INV_QTY 48 with CASE_PACK_QTY 12 leaves it null until
        /// set.
        /// </summary>
        public decimal? INVENTORY_CASE { get; set; }
    }
}
