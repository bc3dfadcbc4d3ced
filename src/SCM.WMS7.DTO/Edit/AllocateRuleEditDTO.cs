using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class AllocateRuleEditDTO
    {
        public string ALLOCATE_RULE_ID { get; set; }
        public List<AllocateRuleDetailEditDTO> AllocateRuleDetailList { get; set; }
    }
}
