/*
 * Holds a sorter rule's SORTER_RULE_ID, IS_ACTIVE flag and one free SORTER_RULE_UDF1 string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SorterRuleEditDTO
    {
        public string SORTER_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string SORTER_RULE_UDF1 { get; set; }
    }
}
