/*
 * Carries the settings of one wave template. These are its identity and warehouse, and the rule
 * IDs for allocation, pre-allocation, replenishment, stock-up, distribution and sorting. There are
 * also many switches typed as strings rather than bool, bounds on orders and on whole waves,
 * printing and carrier choices, and generation timing. Nullability is mixed: the ORDER_ bounds and
 * a few wave values are plain decimals that read 0 when unset, while most wave limits are
 * nullable.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WaveTemplateQueryDTO
    {
        public string WAVE_TEMPLATE_ID { get; set; }
        /// <summary>
        /// PRIOR_PICK_SKU_COUNT sits outside the column block below and is nullable, so it reads
        /// null when not given.
        /// </summary>
        public decimal? PRIOR_PICK_SKU_COUNT { get; set; }

        // The columns of wave_template that the DTO lacked (it is mapped onto the row or filled from it).
        public string ALLOCATED_LEVEL { get; set; }
        public string ALLOCATED_RULE_ID { get; set; }
        public string ALLOCATED_ZONE_ID { get; set; }
        public string ASSIGN_LOC_CONVERGE_MODE { get; set; }
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string CARTON_ID { get; set; }
        public string CHILD_ORDER_SEARCH { get; set; }
        public string CONSTRAINT_ID { get; set; }
        /// <summary>
        /// CONTAINER_FULL_LOAD_RATE is a plain decimal, so an unset template carries 0 rather than
        /// null.
        /// </summary>
        public decimal CONTAINER_FULL_LOAD_RATE { get; set; }
        public string CONTAINER_ID { get; set; }
        public string DETAIL_CONSTRAINT_MATCH_SC { get; set; }
        public string DISTRIBUTE_RULE_ID { get; set; }
        public string DISTRIBUTION_MODE { get; set; }
        public string GENERATE_TASK_RULE_ID { get; set; }
        /// <summary>
        /// Every IS_ switch from here to IS_WAVE_AFTER_ALLOCATE is a string, not a bool, so an
        /// unset switch is null and no value is forced into true or false on assignment.
        /// </summary>
        public string IS_ACTIVE { get; set; }
        public string IS_ADVISE_CARTON { get; set; }
        public string IS_ALLOCATE_WAYBILL { get; set; }
        public string IS_ASSIGN_LOC_CONVERGE { get; set; }
        public string IS_AUTO_GENERATE_WAVE_TASK { get; set; }
        public string IS_AUTO_STOCKUP { get; set; }
        public string IS_CASE_SPLIT { get; set; }
        public string IS_CHECK_REPLENISHMENT { get; set; }
        public string IS_EXCEED_STOCKUP { get; set; }
        public string IS_LPN_SPLIT { get; set; }
        public string IS_NEW_SKU { get; set; }
        public string IS_ONLINE_PICK { get; set; }
        public string IS_ORDER_ALLOCATED { get; set; }
        public string IS_PART_ALL_PICK { get; set; }
        public string IS_PRINT_ORDERDETAIL { get; set; }
        public string IS_PRINT_ORDERINVOICE { get; set; }
        public string IS_PRINT_WAYBILL { get; set; }
        public string IS_RELAY_PICK { get; set; }
        public string IS_REPLENISHMENT { get; set; }
        public string IS_SAMPLED { get; set; }
        public string IS_SORTER_ASSIGNED { get; set; }
        public string IS_STOCKUP_SPLIT { get; set; }
        public string IS_STOCKUP_STORAGE { get; set; }
        public string IS_WAVE_AFTER_ALLOCATE { get; set; }
        public string LPN_TASK_CONSTRAINT { get; set; }
        public string LU_SHUN { get; set; }
        /// <summary>
        /// The ORDER_MIN and ORDER_MAX bounds on line count, quantity and SKU count are
        /// non-nullable, so an unset bound reads 0, and a maximum of 0 cannot be told apart from an
        /// absent one.
        /// </summary>
        public decimal ORDER_MAX_LINECOUNT { get; set; }
        public decimal ORDER_MAX_QTY { get; set; }
        public decimal ORDER_MAX_SKUCOUNT { get; set; }
        public decimal ORDER_MIN_LINECOUNT { get; set; }
        public decimal ORDER_MIN_QTY { get; set; }
        public decimal ORDER_MIN_SKUCOUNT { get; set; }
        public string PICK_UNIT { get; set; }
        public decimal? PLAN_HANDLE_TIME { get; set; }
        public string PRE_ALLOCATE_RULE_ID { get; set; }
        public string PRINT_POINT_ID { get; set; }
        public string PRINT_POINT_NAME { get; set; }
        public string REPLENISHMENT_ALLOCATE_MODE { get; set; }
        public string REPLENISHMENT_TEMPLATE_ID { get; set; }
        public string ROTATION_RULE { get; set; }
        public string ROW_VERSION { get; set; }
        public string SKU_CONSTRAINT_ID { get; set; }
        public string SMALL_WAVE_TEMPLATE_ID { get; set; }
        public string SORTER_RULE { get; set; }
        public string STOCKUP_RULE_ID { get; set; }
        public string STORE_EXCUTE_PRIORITY { get; set; }
        public string STORE_STOCKUP_ORDER { get; set; }
        public string TEMPLATE_TYPE { get; set; }
        public string WAVE_AGGREGATE { get; set; }
        public string WAVE_FUNCTION { get; set; }
        /// <summary>
        /// WAVE_GENERATE_TIME is a string, not a DateTime, so no parsing or range check happens
        /// when it is assigned.
        /// </summary>
        public string WAVE_GENERATE_TIME { get; set; }
        public string WAVE_GEN_MODE { get; set; }
        /// <summary>
        /// The wave limits from WAVE_MAX_CUSTOMER_COUNT to WAVE_MIN_VOLUME are nullable, unlike the
        /// ORDER_ bounds, so null marks a limit that was not given. For example, WAVE_MAX_QTY =
        /// null and WAVE_MAX_QTY = 0 are different values.
        /// </summary>
        public decimal? WAVE_MAX_CUSTOMER_COUNT { get; set; }
        public decimal? WAVE_MAX_GROSS_WGT { get; set; }
        public decimal? WAVE_MAX_LINECOUNT { get; set; }
        public decimal? WAVE_MAX_ORDERCOUNT { get; set; }
        public decimal? WAVE_MAX_QTY { get; set; }
        public decimal? WAVE_MAX_SKUCOUNT { get; set; }
        public decimal? WAVE_MAX_VOLUME { get; set; }
        public decimal? WAVE_MIN_GROSS_WGT { get; set; }
        public decimal? WAVE_MIN_LINECOUNT { get; set; }
        public decimal? WAVE_MIN_ORDERCOUNT { get; set; }
        public decimal? WAVE_MIN_QTY { get; set; }
        public decimal? WAVE_MIN_SKUCOUNT { get; set; }
        public decimal? WAVE_MIN_VOLUME { get; set; }
        public string WAVE_OPERATION_MODE { get; set; }
        /// <summary>
        /// WAVE_ORDER_MAX_COUNT and WAVE_PRIORITY break the nullable pattern of the wave limits:
        /// they are plain decimals and read 0 when unset. WAVE_RUN_MAX_QTY, two lines below, is
        /// nullable again.
        /// </summary>
        public decimal WAVE_ORDER_MAX_COUNT { get; set; }
        public decimal WAVE_PRIORITY { get; set; }
        public decimal? WAVE_RUN_MAX_QTY { get; set; }
        public string WAVE_STOCKUP_EXECUTE { get; set; }
        public string WAVE_STOCKUP_MODE { get; set; }
        public string WAVE_STOCKUP_SCOPE { get; set; }
        public string WAVE_TEMPLATE_NAME { get; set; }
        public string WAVE_TYPE { get; set; }
        public string WHOLE_ORDER_ALLOCATE { get; set; }
        public string WH_ID { get; set; }
        public string WaveNbr { get; set; }
    }
}
