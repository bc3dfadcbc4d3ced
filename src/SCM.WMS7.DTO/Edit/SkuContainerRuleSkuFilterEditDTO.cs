/*
 * Pairs an owner and SKU with a SKU container rule id and an int LINE_ID (0 when unset), plus its
 * own GUID.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuContainerRuleSkuFilterEditDTO
    {
        public int LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_CONTAINER_RULE_ID { get; set; }
        public string SKU_ID { get; set; }
        public string GUID { get; set; }
    }
}
