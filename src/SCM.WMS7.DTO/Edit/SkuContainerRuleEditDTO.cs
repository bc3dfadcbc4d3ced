/*
 * Holds a SKU container rule's id and name along with its IS_ACTIVE and IS_SYS_CREATED flags, all
 * of them strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuContainerRuleEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string IS_SYS_CREATED { get; set; }
        public string SKU_CONTAINER_RULE_ID { get; set; }
        public string SKU_CONTAINER_RULE_NAME { get; set; }
    }
}
