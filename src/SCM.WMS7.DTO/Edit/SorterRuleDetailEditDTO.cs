/*
 * Holds one line of a sorter rule that pairs a customer with a SORTING_PORT, with no logic.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SorterRuleDetailEditDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        /// <summary>
        /// LINE_ID is nullable here, unlike most LINE_ID fields, so a line may have no number.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        public string SORTER_RULE_ID { get; set; }
        public string SORTING_PORT { get; set; }
    }
}
