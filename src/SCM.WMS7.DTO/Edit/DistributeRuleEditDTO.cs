/*
 * Gathers a distribute rule header with one DistributeRuleDetailEditDTO and a list of
 * DistributeRuleRelationEditDTO, each child repeating DISTRIBUTE_RULE_ID.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class DistributeRuleEditDTO
    {
        public string CREATED_BY { get; set; }
        public string DISTRIBUTE_RULE_ID { get; set; }
        public DistributeRuleDetailEditDTO DistributeRuleDetailEdit { get; set; }
        /// <summary>
        /// Both this list and the single detail are null until assigned.
        /// </summary>
        public List<DistributeRuleRelationEditDTO> DistributeRuleRelationEditDTOList { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
        public string DISTRIBUTE_STRATEGY { get; set; }
    }
}
