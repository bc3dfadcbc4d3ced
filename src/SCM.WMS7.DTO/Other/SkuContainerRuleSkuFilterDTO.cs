/*
 * Holds container rule values per owner and SKU: container id and type, transport mode, and the
 * BOTTOMING_QTY, HEAPPLATE_QTY and MIN_GROUP_SUPPORT_QTY quantities, each nullable.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class SkuContainerRuleSkuFilterDTO
    {
        public decimal? BOTTOMING_QTY { get; set; }
        public string CONTAINER_ID { get; set; }
        public decimal? HEAPPLATE_QTY { get; set; }
        public decimal? MIN_GROUP_SUPPORT_QTY { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
        public string CONTAINER_TYPE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
