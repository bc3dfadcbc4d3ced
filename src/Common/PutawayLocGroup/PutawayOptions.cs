/*
 * Settings read by the location groups: the type picks the last-passage reader, the priority
 * passage is moved first, and the list overrides the rule's passages.
 */
namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    using System.Collections.Generic;
    using SCM.WMS7.Model.Models;

    public class PutawayOptions
    {
        public string PutawayType { get; set; }

        /// <summary>
        /// Only values above 0 take effect.
        /// </summary>
        public int PriorityPassage { get; set; }

        public putaway_rule_detail Rule { get; set; }

        public List<decimal> PriorityPassageList { get; set; }
    }
}
