using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The putaway_rule_sort row as the UI edits and lists it (registered against putaway_rule_sort with AddModelDto in RegisterOraModel).
    /// </summary>
    public class PutawayRuleSortQueryDTO
    {
        public string GUID { get; set; }
        public string PUTAWAY_RULE_ID { get; set; }
    }
}
