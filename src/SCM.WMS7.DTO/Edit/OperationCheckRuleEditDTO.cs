/*
 * Holds an operation check rule header: id, name and active flag, all as text.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OperationCheckRuleEditDTO
    {
        public string OPERATION_RULE_ID { get; set; }
        public string OPERATION_RULE_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
