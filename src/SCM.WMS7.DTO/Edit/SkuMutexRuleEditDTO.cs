/*
 * Holds three strings, an IS_ACTIVE flag, an id and a name. It has no logic, so any value, null
 * included, passes through unchecked.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuMutexRuleEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string SKU_MUTEX_RULE_ID { get; set; }
        public string SKU_MUTEX_RULE_NAME { get; set; }
    }
}
