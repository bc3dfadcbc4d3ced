/*
 * Holds the rule profile of one OWNER_ID and SKU_ID pair with WH_ID and ZONE_ID, with no logic or
 * validation. It holds rule ids for allocation, putaway, QC, rotation and others, string IS_
 * flags, shelf-life days, prices, locations and five SKU_GROUP strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuRuleEditDTO
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string ABC { get; set; }
        public string ABC_VALUE { get; set; }
        public string ALLOCATE_RULE_ID { get; set; }
        /// <summary>
        /// AVERAGE_SHPPPING_QTY, COST_PRICE, SAFETY_INV_QTY and TURNOVER_DAYS are non-nullable
        /// decimals that read 0 when unset. The other numeric values are nullable and stay null.
        /// </summary>
        public decimal AVERAGE_SHPPPING_QTY { get; set; }
        public decimal? CHECK_CODE_LENGTH { get; set; }
        public decimal COST_PRICE { get; set; }
        public decimal? FREE_STORAGE_DAYS { get; set; }
        public string FREIGHT_CLASS_SC { get; set; }
        public decimal? IMPENDING_DAYS { get; set; }
        public string INVCOUNT_DIFFER_RULE_ID { get; set; }
        public decimal? INVENTORY_CHECK_DAYS { get; set; }
        public decimal? INV_WARNING_DAYS { get; set; }
        public string IN_LOC { get; set; }
        /// <summary>
        /// The IS_ values are plain strings; nothing here limits them to a fixed set, so any text
        /// or null passes through.
        /// </summary>
        public string IS_AIR_EMBARGO { get; set; }
        public string IS_ASSEMBLED { get; set; }
        public string IS_BULK_GOODS { get; set; }
        public string IS_CHECK_CODE { get; set; }
        public string IS_CONSUMABLES { get; set; }
        public string IS_QC { get; set; }
        public string IS_SALE_PROMPTION { get; set; }
        public string IS_SERIAL { get; set; }
        public string IS_SHELF_LIFE { get; set; }
        public string IS_SPECIAL_MEDICATION { get; set; }
        public string IS_TRACK_VENDOR { get; set; }
        public string IS_WEIGHTED { get; set; }
        public string LOC_GROUP { get; set; }
        public decimal? MIN_REORDER_QTY { get; set; }
        public string MOVE_PUTAWAY_RULE_ID { get; set; }
        /// <summary>
        /// NET_PRICE, OPERATION_PRICE, PO_PRICE and SALE_PRICE are nullable, unlike COST_PRICE,
        /// which is the only price that can't be absent.
        /// </summary>
        public decimal? NET_PRICE { get; set; }
        public decimal? OPERATION_PRICE { get; set; }
        public string PALLETIZED_RULE_ID { get; set; }
        public decimal? PALLET_QTY { get; set; }
        public decimal? PICK_BOTTOMING_QTY { get; set; }
        public decimal? PO_PRICE { get; set; }
        public string PREALLOCATE_RULE_ID { get; set; }
        public string PUTAWAY_LOC { get; set; }
        public string PUTAWAY_LOC_SC { get; set; }
        public string PUTAWAY_RULE_ID { get; set; }
        public string QC_IN_LOC { get; set; }
        public string QC_OUT_LOC { get; set; }
        public string QC_RULE_ID { get; set; }
        public string REP_PUTAWAY_RULE_ID { get; set; }
        public string RETURN_LOC { get; set; }
        public string RETURN_ZONE { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public decimal SAFETY_INV_QTY { get; set; }
        public decimal? SALE_PRICE { get; set; }
        public decimal? SERIAL_LENGTH { get; set; }
        public string SERIAL_RULE_ID { get; set; }
        /// <summary>
        /// SHELF_LIFE_DAYS and SHELF_LIFE_IN_DAYS are nullable decimals, but SHELF_LIFE_OT_DAYS is
        /// a nullable int, so only the first two hold fractions. Nothing here checks any of them
        /// against IS_SHELF_LIFE.
        /// </summary>
        public decimal? SHELF_LIFE_DAYS { get; set; }
        public decimal? SHELF_LIFE_IN_DAYS { get; set; }
        public int? SHELF_LIFE_OT_DAYS { get; set; }
        public string SHELF_LIFE_TYPE_SC { get; set; }
        /// <summary>
        /// The five group strings are independent; nothing orders or links them.
        /// </summary>
        public string SKU_GROUP1 { get; set; }
        public string SKU_GROUP2 { get; set; }
        public string SKU_GROUP3 { get; set; }
        public string SKU_GROUP4 { get; set; }
        public string SKU_GROUP5 { get; set; }
        /// <summary>
        /// SKU_MUTEX_RULE_ID matches SkuMutexRuleEditDTO.SKU_MUTEX_RULE_ID by name only; no
        /// reference is checked here.
        /// </summary>
        public string SKU_MUTEX_RULE_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal? SLUGGISH_DAYS { get; set; }
        public string STOCKUP_RULE_ID { get; set; }
        public string SUBSTITUTE_CODE_GROUP { get; set; }
        public decimal TURNOVER_DAYS { get; set; }
        public string VALIDATION_IN_RULE_ID { get; set; }
        public string WH_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
