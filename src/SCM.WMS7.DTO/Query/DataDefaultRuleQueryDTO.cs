/*
 * Holds a data default rule's id and its active flag.
 */
namespace SCM.WMS7.DTO.Query
{
    public class DataDefaultRuleQueryDTO
    {
        public string DATA_DEFAULT_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
