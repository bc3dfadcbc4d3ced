/*
 * Pairs a GUID string with a putaway rule id and has no logic.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PutawayRuleSortEditDTO
    {
        public string GUID { get; set; }
        public string PUTAWAY_RULE_ID { get; set; }
    }
}
