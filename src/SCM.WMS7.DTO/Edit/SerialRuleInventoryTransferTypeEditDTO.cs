/*
 * Pairs a RULE_ID with a nullable LINE_ID and nothing else.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SerialRuleInventoryTransferTypeEditDTO
    {
        public decimal? LINE_ID { get; set; }
        public string RULE_ID { get; set; }
    }
}
