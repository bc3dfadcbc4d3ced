/*
 * Holds one operation check line: a non-nullable line id, a rule id, a constraint value, module
 * and operation names, and a message template.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OperationCheckRuleDetailEditDTO
    {
        public decimal LINE_ID { get; set; }
        public string OPERATION_RULE_ID { get; set; }
        public string OrderContraintValue { get; set; }
        public string IS_ACTIVE { get; set; }
        public string MODULE_NAME { get; set; }
        public string OPERATION_NAME { get; set; }
        public string TEMPLATE_MSG { get; set; }
    }
}
