/*
 * One detail line of a ValidationOt rule, keyed by VALIDATION_OT_RULE_ID and a nullable LINE_ID.
 * Its order and SKU filters are plain strings, and its checks are held as settings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ValidationOtRuleDetailEditDTO
    {
        public decimal? LINE_ID { get; set; }
        public string OrderFilter { get; set; }
        public string SkuFilter { get; set; }
        public string VALIDATION_OT_RULE_ID { get; set; }
        public string API_ADDRESS { get; set; }
        public string CONSTRAINTS_EXCUTE_MODEL { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_CHECK_SHELF_LIFE { get; set; }
        /// <summary>
        /// The limits are all nullable: OVER_SHIPP_PERCENT is a decimal, while PRODUCE_DATE_DAYS
        /// and SHELF_LIFE_OT_DAYS are whole-day ints. Any of them can be left unset as null.
        /// </summary>
        public decimal? OVER_SHIPP_PERCENT { get; set; }
        public int? PRODUCE_DATE_DAYS { get; set; }
        public string PROHIBIT_SKU_LIFE_CYCLE { get; set; }
        public string RULE_CALL_NAME { get; set; }
        public int? SHELF_LIFE_OT_DAYS { get; set; }
        public string TEMPLATE_MSG { get; set; }
        public string VALIDATION_OT_TYPE_SC { get; set; }
        public string WH_ID { get; set; }
    }
}
