/*
 * Holds one task-assign rule flattened with its line settings and a nested filter list, with no
 * logic. Unlike TaskAssignRuleDetailEditDTO, it has no LINE_ID and adds TASK_ASSIGN_STRATEGY and
 * two loc-converge IS_ flags.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TaskAssignRuleEditDTO
    {
        public string TASK_ASSIGN_RULE_ID { get; set; }
        /// <summary>
        /// task_assign_rule_filter has no initializer, so it is null until assigned; callers must
        /// check it before iterating.
        /// </summary>
        public List<TaskAssignRuleFilterEditDTO> task_assign_rule_filter { get; set; }
        public string IS_ACTIVE { get; set; }
        // The rule's line (task_assign_rule_detail), which SaveTaskAssignRule maps this DTO onto.
        public string TASK_ASSIGN_TYPE { get; set; }
        public string TASK_GET_MODE { get; set; }
        public string IS_AUTO_ASSIGN_TASK { get; set; }
        public string TASK_ASSIGN_MODE { get; set; }
        /// <summary>
        /// TASK_ASSIGN_NUMBER is a nullable decimal here, so it must be converted when copied to
        /// the detail DTO's string field of the same name.
        /// </summary>
        public decimal? TASK_ASSIGN_NUMBER { get; set; }
        public int? MAX_TASK_COUNT { get; set; }
        public string ORDER_ASSIGN_DIMENSION { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string CUSTOMER_TYPE_PSC { get; set; }
        public string EXECUTE_AREA { get; set; }
        public string EXECUTE_ZONE { get; set; }
        public string LOC_USAGE { get; set; }
        public string TASK_ASSIGN_PRIOR { get; set; }
        public decimal? DEFAULT_TASK_COUNT { get; set; }
        public string TASK_ASSIGN_STRATEGY { get; set; }
        public string IS_AUTO_LOC_CONVERGE { get; set; }
        public string IS_FILTER_LOC_CONVERGE_STATUS { get; set; }
        public string AREA_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
