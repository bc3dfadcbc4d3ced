/*
 * One line of a relay selection rule: the rule id, an area and a SORT_ID, keyed by GUID and
 * LINE_ID, with both numbers nullable.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class RelaySelectionRuleDetailQueryDTO
    {
        public string GUID { get; set; }
        public decimal? SORT_ID { get; set; }
        public string AREA_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string RELAY_SELECTION_ID { get; set; }
    }
}
