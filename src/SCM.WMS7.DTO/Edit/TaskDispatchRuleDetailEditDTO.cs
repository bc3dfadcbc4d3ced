/*
 * One detail line of a task dispatch rule. It carries its CONSTRAINTS_ID together with the
 * constraint lines themselves in ConstraintsDetailEditDTOs, a list that is null until assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TaskDispatchRuleDetailEditDTO
    {
        public string CONSTRAINTS_ID { get; set; }
        public List<ConstraintsDetailEditDTO> ConstraintsDetailEditDTOs { get; set; }
        public string GUID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string TASK_DISPATCH_RULE_ID { get; set; }
        public string TASK_DISPATCH_STRATEGY { get; set; }
        public decimal EXECUTE_SEQ_NO { get; set; }
    }
}
