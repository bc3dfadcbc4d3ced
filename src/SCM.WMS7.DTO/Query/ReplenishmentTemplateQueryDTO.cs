/*
 * Holds one replenishment template as flat settable properties. It records which stock may feed it
 * through owners, areas, zones, locations, vendors, SKU classes and statuses to include or
 * exclude. It also records where replenished stock goes, how tasks are generated and run,
 * priorities and limits, on-off flags, and modification fields. The class only stores these values
 * and enforces none of them.
 */
using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The replenishment_template row as the UI edits and lists it (registered against replenishment_template with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ReplenishmentTemplateQueryDTO
    {
        /// <summary>
        /// Each include or exclude setting is a single string, not a collection. An include and an
        /// exclude for the same thing can both be set, and nothing here rejects conflicting values.
        /// </summary>
        public string EXCLUSIVE_INV_STATUS_SC { get; set; }
        public string FROM_INV_AREA_ID_INCLUDES { get; set; }
        public string FROM_INV_LOC_USAGE_INCLUDES { get; set; }
        /// <summary>
        /// A nullable int, so it holds only whole numbers and is null when unset.
        /// </summary>
        public int? FROM_INV_LPN_FULL_LOADRATIO { get; set; }
        public string FROM_INV_VENDOR_ID_INCLUDES { get; set; }
        public string FROM_INV_ZONE_ID_INCLUDES { get; set; }
        public string FROM_LOC_USAGE { get; set; }
        public string GENERATION_CONDITIONS { get; set; }
        /// <summary>
        /// The IS_ flags are strings, not bools, so they carry whatever text the store holds, and
        /// null is distinct from any flag text.
        /// </summary>
        public string IS_ACTIVE { get; set; }
        public string IS_CONSIDER_SLUGGISH { get; set; }
        public string IS_DELETE_HISTORY_TASK { get; set; }
        public string IS_GENERATE_DEVICE_TASK { get; set; }
        public string IS_ORDER_REP_DEFAULT { get; set; }
        public string IS_PUSH_REPTASK { get; set; }
        public string IS_REPLENISHMTN_BYLOT { get; set; }
        /// <summary>
        /// MOD_TIME and MOD_USER_ID are the only modification fields on this type; MOD_TIME stays
        /// null until set.
        /// </summary>
        public DateTime? MOD_TIME { get; set; }
        public string MOD_USER_ID { get; set; }
        public string ORDER_STATUS_EXCLUDES { get; set; }
        public string ORDER_STATUS_INCLUDES { get; set; }
        public string ORDER_TO_COMBINE { get; set; }
        public string OWNER_EXCLUDES { get; set; }
        public string OWNER_ID { get; set; }
        public string OWNER_INCLUDES { get; set; }
        /// <summary>
        /// PERMITTED_LOC_CTGRY0 to 9 are ten separate strings, not an indexed list, so code that
        /// goes over them must name each one.
        /// </summary>
        public string PERMITTED_LOC_CTGRY0 { get; set; }
        public string PERMITTED_LOC_CTGRY1 { get; set; }
        public string PERMITTED_LOC_CTGRY2 { get; set; }
        public string PERMITTED_LOC_CTGRY3 { get; set; }
        public string PERMITTED_LOC_CTGRY4 { get; set; }
        public string PERMITTED_LOC_CTGRY5 { get; set; }
        public string PERMITTED_LOC_CTGRY6 { get; set; }
        public string PERMITTED_LOC_CTGRY7 { get; set; }
        public string PERMITTED_LOC_CTGRY8 { get; set; }
        public string PERMITTED_LOC_CTGRY9 { get; set; }
        public string PNT_ACTIVE_ZONE_SC { get; set; }
        /// <summary>
        /// PRIORITY, REPLENISHMENT_MAX_COUNT and ROVERSION are non-nullable decimals that read 0
        /// when unset. A template whose max count was never set can't be told from one set to 0.
        /// </summary>
        public decimal PRIORITY { get; set; }
        public string REPLENISHMENT_DESC_MEANS_SC { get; set; }
        public string REPLENISHMENT_EDIT_SETTING { get; set; }
        public string REPLENISHMENT_EXECUTE_MODE { get; set; }
        public string REPLENISHMENT_FILL_MODE { get; set; }
        public decimal REPLENISHMENT_MAX_COUNT { get; set; }
        public string REPLENISHMENT_MODE { get; set; }
        public string REPLENISHMENT_STRATEGIES_SC { get; set; }
        /// <summary>
        /// REPLENISHMENT_TEMPLATE_ID and TEMPLATE_ID are separate strings, and nothing here keeps
        /// them equal.
        /// </summary>
        public string REPLENISHMENT_TEMPLATE_ID { get; set; }
        public string REPLENISHMENT_TEMPLATE_NAME { get; set; }
        public string REPLENISHMENT_TYPE { get; set; }
        public string REP_BATCH_ATTR_SC { get; set; }
        public string REP_DEAL_MEANS_SC { get; set; }
        /// <summary>
        /// Separate from REPLENISHMENT_MODE above; the two can differ.
        /// </summary>
        public string REP_MODE { get; set; }
        public string REP_PRIORITY_SC { get; set; }
        public string REP_SKU_ATTR_SC { get; set; }
        public decimal ROVERSION { get; set; }
        public string ROW_STATUS { get; set; }
        public string SKU_CLASS_EXCLUDES { get; set; }
        public string SKU_CLASS_ID2_INCLUDES { get; set; }
        public string SKU_CLASS_INCLUDES { get; set; }
        public string SKU_GROUP1 { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string SKU_SPEC { get; set; }
        public string SKU_STYLE { get; set; }
        public string STD_TRIGGER_CONDITION { get; set; }
        public string TEMPLATE_DEFINITION { get; set; }
        public string TEMPLATE_DESCRIPTION { get; set; }
        public string TEMPLATE_ID { get; set; }
        public string TO_AREA { get; set; }
        public string TO_AREA_EXCEPT { get; set; }
        public string TO_LOC_CODE { get; set; }
        public string TO_LOC_GROUP { get; set; }
        public string TO_LOC_USAGE { get; set; }
        public string TO_ZONE { get; set; }
        public string TO_ZONE_EXCEPT { get; set; }
        public string TRACKING { get; set; }
        public string WAVETEMP_ID { get; set; }
        public string WH_ID { get; set; }
        /// <summary>
        /// Travels with the template as text, and nothing in this class sets it.
        /// </summary>
        public string ERROR_MSG { get; set; }
        /// <summary>
        /// The AREA_, ZONE_ and LOC_ settings that follow repeat the include/exclude pattern. They
        /// are distinct from FROM_INV_AREA_ID_INCLUDES, FROM_INV_ZONE_ID_INCLUDES, TO_AREA and
        /// TO_ZONE, so setting one does not affect the others.
        /// </summary>
        public string AREA_EXCLUDES { get; set; }
        public string AREA_INCLUDES { get; set; }
        public string IS_FORCE_REP { get; set; }
        public string IS_MIXLOT { get; set; }
        public string IS_MIXSKU { get; set; }
        public string LOC { get; set; }
        public string LOC_ABC_SC { get; set; }
        public string LOC_HANDLING_SC { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public string LPN_TYPE_SC { get; set; }
        public string ZONE_EXCLUDES { get; set; }
        public string ZONE_INCLUDES { get; set; }
    }
}
