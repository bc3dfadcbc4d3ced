/*
 * Holds an owner record for editing: contact and address text, the ids of the rules the owner
 * uses, locations, prefixes, limits, weight-check settings, user-defined text and audit stamps. It
 * also carries a list of OwnerAlrSettingEditDTO rows, which is null until assigned. Every rule
 * link is a plain text id, and nothing here checks that the referenced rule exists.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerEditDTO
    {
        /// <summary>
        /// Rule ids such as ALLOCATE_RULE_ID and MERGE_RULE_ID are plain strings. MERGE_RULE_ID has
        /// the same key type as MergeRuleEditDTO.MERGE_RULE_ID, and LOT_TEMPLATE_ID matches
        /// LotTemplateEditDTO.LOT_TEMPLATE_ID.
        /// </summary>
        public string ALLOCATE_RULE_ID { get; set; }
        public string DISTRIBUTE_RULE_ID { get; set; }
        public string FINANCE_LOGISTICAL_CTRL_SC { get; set; }
        public string INVCOUNT_DIFFER_RULE_ID { get; set; }
        public string INVCOUNT_RULE_ID { get; set; }
        public string IS_LOGISTICS_FINANCE { get; set; }
        public string LOGISTICS_FINANCE_CHECK { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
        public string MERGE_RULE_ID { get; set; }
        public string MOVE_PUTAWAY_RULE_ID { get; set; }
        public string OWNER_ADDRESS { get; set; }
        public string OWNER_CITY { get; set; }
        public string OWNER_CONTACT1 { get; set; }
        public string OWNER_COUNTY { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>The owner's name (owner.OWNER_NAME), which the owner's save maps onto the row.</summary>
        public string OWNER_NAME { get; set; }
        public string OWNER_PHONE1 { get; set; }
        public string OWNER_PHONE2 { get; set; }
        public string OWNER_STATE { get; set; }
        public string OWNER_UDF1 { get; set; }
        public string OWNER_ZIP { get; set; }
        /// <summary>
        /// Entries in OwnerAlrSettingList repeat OWNER_ID and WH_ID, which this object also
        /// carries.
        /// </summary>
        public List<OwnerAlrSettingEditDTO> OwnerAlrSettingList { get; set; }
        public string PACK_ID { get; set; }
        public string PALLETIZED_RULE_ID { get; set; }
        public string PREALLOCATE_RULE_ID { get; set; }
        public string PUTAWAY_RULE_ID { get; set; }
        public string QC_RULE_ID { get; set; }
        public string REP_PUTAWAY_RULE_ID { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string SERIAL_CONTROL { get; set; }
        public string SERIAL_RULE_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string STOCKUP_RULE_ID { get; set; }
        public string STORAGE_GEN_MODE { get; set; }
        public string VALIDATION_IN_RULE_ID { get; set; }
        public string VALIDATION_OT_RULE_ID { get; set; }
        public string WH_ID { get; set; }
        /// <summary>
        /// CREDIT_LIMIT, FREE_STORAGE_DAYS and PICK_BOTTOMING_QTY are nullable decimals, so an
        /// unsent limit stays null instead of reading as 0.
        /// </summary>
        public decimal? CREDIT_LIMIT { get; set; }
        public string ASN_ALPHA_PREFIX { get; set; }
        public string BARCODE_RULE_ID { get; set; }
        public string BOM_VALIDATION_RULE_ID { get; set; }
        public string CARTON_GROUP { get; set; }
        public string CARTON_RULE_ID { get; set; }
        public string DATA_DEFAULT_RULE_ID { get; set; }
        public string DECOMPOSING_IN_RULE_ID { get; set; }
        public string DESCR_C { get; set; }
        public string DESCR_E { get; set; }
        public string DOMAIN_NAME { get; set; }
        public decimal? FREE_STORAGE_DAYS { get; set; }
        public string GROUP_SUPPORT_RULE_ID { get; set; }
        public string IN_LOC { get; set; }
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// IS_CHECK_WEIGHT_DIFFERENCE is a text flag that sits beside two nullable thresholds,
        /// WEIGHT_DIFFERENCE_PERCENTAGE and WEIGHT_DIFFERENCE_VALUE. Either threshold can be null
        /// on its own.
        /// </summary>
        public string IS_CHECK_WEIGHT_DIFFERENCE { get; set; }
        public string OPERATION_RULE_ID { get; set; }
        public string OWNER_DESCRIPTION { get; set; }
        public string OWNER_SHORT_NAME { get; set; }
        public string OWNER_UDF2 { get; set; }
        public string OWNER_UDF20 { get; set; }
        public string OWNER_UDF3 { get; set; }
        public string OWNER_UDF4 { get; set; }
        public string OWNER_UDF5 { get; set; }
        public string OWNER_UDF6 { get; set; }
        public decimal? PICK_BOTTOMING_QTY { get; set; }
        public string PUTAWAY_LOCATION_SC { get; set; }
        public string QC_IN_LOC { get; set; }
        public string QC_OUT_LOC { get; set; }
        public string RETURN_LOC { get; set; }
        public string SO_ALPHA_PREFIX { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        /// <summary>
        /// A percentage and an absolute value are held separately. For example, a 5 percent
        /// threshold on 200 equals an absolute 10, but nothing here converts one into the other.
        /// </summary>
        public decimal? WEIGHT_DIFFERENCE_PERCENTAGE { get; set; }
        public decimal? WEIGHT_DIFFERENCE_VALUE { get; set; }
    }
}
