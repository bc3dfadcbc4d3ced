/*
 * Identifies a review packing rule by id and owner, with its active flag held as a string.
 */
namespace SCM.WMS7.DTO.Query
{
    public class ReviewPackingRuleQueryDTO
    {
        public string IS_ACTIVE { get; set; }
        public string OWNER_ID { get; set; }
        public string REVIEW_PACKING_RULE_ID { get; set; }
    }
}
