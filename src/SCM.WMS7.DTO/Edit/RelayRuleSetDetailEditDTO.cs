/*
 * Links an area to a relay rule set, with a string IS_ACTIVE flag. LINE_ID and SORT_ID are
 * non-nullable and read 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class RelayRuleSetDetailEditDTO
    {
        public string AREA_ID { get; set; }
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public string RELAY_RULE_SET_ID { get; set; }
        public decimal SORT_ID { get; set; }
    }
}
