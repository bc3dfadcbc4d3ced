/*
 * One sort line of a workstation assignment rule: a field, its SORT_SC code and a nullable
 * execution sequence.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class WorkstationAssignmentRuleSortEditDTO
    {
        public decimal LINE_ID { get; set; }
        public string GUID { get; set; }
        public string WS_ASSIGNMENT_RULE_ID { get; set; }
        public string FIELD { get; set; }
        public string SORT_SC { get; set; }
        public decimal? EXECUTE_SEQ_NO { get; set; }
    }
}
