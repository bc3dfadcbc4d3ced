/*
 * Holds one replenishment setting line with no logic or validation. It covers source and target
 * location usage, location min and max quantities, strategy and priority codes, dynamic quantities
 * and creation audit fields.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuReplenishmentEditDTO
    {
        public string ALLOCATE_STRATEGY_ID { get; set; }
        public string CONSTRAINT_ID { get; set; }
        public string FROM_LOC_USAGE { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOC_GROUP { get; set; }
        /// <summary>
        /// Both bounds are nullable, and nothing here checks that LOC_MIN_QTY is at most
        /// LOC_MAX_QTY.
        /// </summary>
        public decimal? LOC_MAX_QTY { get; set; }
        public decimal? LOC_MIN_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        /// <summary>
        /// REPLENISHMEN_LEVEL is a string, distinct from the decimal REPLENISHEMEN_LEVEL further
        /// down, which differs by one letter; setting one leaves the other untouched.
        /// </summary>
        public string REPLENISHMEN_LEVEL { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string SKU_ID { get; set; }
        public string TOP_BOTTON_BOUND_UOM_ID { get; set; }
        public string TO_LOC_TYPE { get; set; }
        public string TO_LOC_USAGE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        /// <summary>
        /// DYNAMIC_LOC_QTY, DYNAMIC_TOLOC_QTY, REPLENISHEMEN_LEVEL and SEQ_NO are non-nullable
        /// decimals, so each reads 0 when unset.
        /// </summary>
        public decimal DYNAMIC_LOC_QTY { get; set; }
        public decimal DYNAMIC_TOLOC_QTY { get; set; }
        public string IS_DYNAMIC { get; set; }
        /// <summary>
        /// IS_SKU_PRIORITY is a decimal, unlike the string IS_ flags, so it reads 0 rather than
        /// null when unset.
        /// </summary>
        public decimal IS_SKU_PRIORITY { get; set; }
        public decimal REPLENISHEMEN_LEVEL { get; set; }
        public string REPLENISHMENT_STRATEGIES_SC { get; set; }
        public string REP_PRIORITY_SC { get; set; }
        public decimal SEQ_NO { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY_INDICATOR { get; set; }
        public string SKU_REP_MASTER_ID { get; set; }
        public string STRATEGY_SC { get; set; }
        public string UOM_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
