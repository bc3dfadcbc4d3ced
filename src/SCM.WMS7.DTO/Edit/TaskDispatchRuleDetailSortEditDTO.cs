/*
 * One sort entry of a dispatch rule. LINE_ID and SORT_LINE_ID are both non-nullable decimals that
 * read 0 when unset, while EXECUTE_SEQ_NO is nullable.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TaskDispatchRuleDetailSortEditDTO
    {
        public decimal? EXECUTE_SEQ_NO { get; set; }
        public string FIELD { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public decimal SORT_LINE_ID { get; set; }
        public string SORT_SC { get; set; }
        public string TABLE_NAME { get; set; }
        public string TASK_DISPATCH_RULE_ID { get; set; }
    }
}
