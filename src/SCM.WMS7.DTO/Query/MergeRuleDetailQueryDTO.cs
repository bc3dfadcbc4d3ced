/*
 * Holds one merge rule line by warehouse, rule id and line number; LINE_ID is nullable here,
 * unlike in the filter DTO.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class MergeRuleDetailQueryDTO
    {
        public decimal? LINE_ID { get; set; }
        public string MERGE_RULE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
