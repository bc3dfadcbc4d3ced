/*
 * Holds one line of a SKU container rule: container id and type, quantity limits, active flag and
 * OrderFilter, and the same SKU_CONTAINER_RULE_ID that SkuContainerRuleEditDTO carries. LINE_ID is
 * a non-nullable int that reads 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuContainerRuleDetailEditDTO
    {
        public decimal? BOTTOMING_QTY { get; set; }
        public string CONTAINER_ID { get; set; }
        public string CONTAINER_TYPE { get; set; }
        public decimal? HEAPPLATE_QTY { get; set; }
        public string IS_ACTIVE { get; set; }
        public int LINE_ID { get; set; }
        public decimal? MIN_GROUP_SUPPORT_QTY { get; set; }
        public string OrderFilter { get; set; }
        public string SKU_CONTAINER_RULE_ID { get; set; }
    }
}
