/*
 * Carries a move putaway rule id, a suggestion mode, and the target area, zone, location property
 * and usage, all as text.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class MoveSuggestLocEditDTO
    {
        public string MOVE_PUTAWAY_RULE_ID { get; set; }
        public string SUGGEST_MODE { get; set; }
        public string TO_AREA_ID { get; set; }
        public string TO_LOC_PROPERTY { get; set; }
        public string TO_LOC_USAGE { get; set; }
        public string TO_ZONE_ID { get; set; }
    }
}
