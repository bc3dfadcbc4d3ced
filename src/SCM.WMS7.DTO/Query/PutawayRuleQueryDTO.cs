/*
 * Query keys for a putaway rule: id, warehouse and active flag.
 */
namespace SCM.WMS7.DTO.Query
{
    public class PutawayRuleQueryDTO
    {
        public string IS_ACTIVE { get; set; }
        public string PUTAWAY_RULE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
