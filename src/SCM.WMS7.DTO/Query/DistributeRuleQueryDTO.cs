/*
 * Holds a distribution rule's id and strategy, with its default, active and creator fields as
 * strings.
 */
namespace SCM.WMS7.DTO.Query
{
    public class DistributeRuleQueryDTO
    {
        public string DISTRIBUTE_RULE_ID { get; set; }
        public string DISTRIBUTE_STRATEGY { get; set; }
        public string IS_DEFAULT { get; set; }
        public string CREATED_BY { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
