/*
 * Links an operation check rule to a user through OPERATION_RULE_ID and UserInfoId, with an active
 * flag, a line number and audit fields.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class OperationCheckRuleUserQueryDTO
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public string OPERATION_RULE_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        /// <summary>
        /// An int, unlike the string RoleID of the role link; it reads 0 when unset.
        /// </summary>
        public int UserInfoId { get; set; }
    }
}
