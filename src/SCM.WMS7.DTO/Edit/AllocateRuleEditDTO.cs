/*
 * Holds the header of an allocation rule, with its warehouse, active and default flags and a
 * ROW_VERSION string, together with its detail lines as AllocateRuleDetailEditDTO.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class AllocateRuleEditDTO
    {
        public string ALLOCATE_RULE_ID { get; set; }
        public List<AllocateRuleDetailEditDTO> AllocateRuleDetailList { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
        public string ROW_VERSION { get; set; }
        public string WH_ID { get; set; }
    }
}
