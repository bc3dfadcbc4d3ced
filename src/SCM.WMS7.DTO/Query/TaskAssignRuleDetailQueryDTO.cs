/*
 * Carries one line of a task assignment rule: the area, zone and location usage it covers, order
 * and customer types, assignment mode, priority and type, and default and maximum task counts.
 */
namespace SCM.WMS7.DTO.Query
{
    public class TaskAssignRuleDetailQueryDTO
    {
        public string AREA_ID { get; set; }
        public string CUSTOMER_TYPE_PSC { get; set; }
        /// <summary>
        /// DEFAULT_TASK_COUNT is a nullable decimal while MAX_TASK_COUNT is a nullable int, so the
        /// two counts have different types.
        /// </summary>
        public decimal? DEFAULT_TASK_COUNT { get; set; }
        public string EXECUTE_AREA { get; set; }
        public string EXECUTE_ZONE { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_AUTO_ASSIGN_TASK { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC_USAGE { get; set; }
        public int? MAX_TASK_COUNT { get; set; }
        public string ORDER_ASSIGN_DIMENSION { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string TASK_ASSIGN_MODE { get; set; }
        /// <summary>
        /// TASK_ASSIGN_NUMBER is a string, not a number.
        /// </summary>
        public string TASK_ASSIGN_NUMBER { get; set; }
        public string TASK_ASSIGN_PRIOR { get; set; }
        public string TASK_ASSIGN_RULE_ID { get; set; }
        public string TASK_ASSIGN_TYPE { get; set; }
        public string TASK_GET_MODE { get; set; }
        public string ZONE_ID { get; set; }
    }
}
