/*
 * Carries one task assignment entry for a user: rule ID, assignment type and a nullable sequence,
 * keyed by a string GUID.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class UserLisenseDetailQueryDTO
    {
        public string GUID { get; set; }
        public string TASK_ASSIGN_RULE_ID { get; set; }
        public decimal? TASK_ASSIGN_SEQUENCE { get; set; }
        public string TASK_ASSIGN_TYPE { get; set; }
        public string USER_ID { get; set; }
    }
}
