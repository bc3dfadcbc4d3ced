/*
 * Settings of one task assignment rule: area and zone, location usage, order and customer types,
 * assignment mode, strategy, priority, number and sequence, and several flag strings.
 */
namespace SCM.WMS7.DTO.Other
{
    public class LisenceRuleData
    {
        public string ASSIGN_PRIORITY { get; set; }
        public string CUSTOMER_TYPE_PSC { get; set; }
        public string EXECUTE_AREA { get; set; }
        public string EXECUTE_ZONE { get; set; }
        /// <summary>
        /// The IS_ fields are plain strings, so they can hold any text; nothing here limits them to
        /// Y or N.
        /// </summary>
        public string IS_AUTO_LOC_CONVERGE { get; set; }
        public string IS_FILTER_LOC_CONVERGE_STATUS { get; set; }
        public string LOC_USAGE { get; set; }
        public string ORDER_ASSIGN_DIMENSION { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string RULE_ID { get; set; }
        public string TASK_ASSIGN_MODE { get; set; }
        /// <summary>
        /// TASK_ASSIGN_NUMBER and TASK_ASSIGN_SEQUENCE are nullable decimals while
        /// TASK_ASSIGN_PRIOR is a nullable int, so only the priority must be a whole number.
        /// </summary>
        public decimal? TASK_ASSIGN_NUMBER { get; set; }
        public int? TASK_ASSIGN_PRIOR { get; set; }
        public decimal? TASK_ASSIGN_SEQUENCE { get; set; }
        public string TASK_ASSIGN_STRATEGY { get; set; }
        public string TYPE { get; set; }
        public string IS_AUTO_ASSIGN_TASK { get; set; }
        public string TASK_GET_MODE { get; set; }
    }
}
