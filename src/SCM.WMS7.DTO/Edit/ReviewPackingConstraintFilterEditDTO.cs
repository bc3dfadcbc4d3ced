/*
 * Ties a SEQ_NO position to REVIEW_PACKING_RULE_ID as one constraint filter row.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ReviewPackingConstraintFilterEditDTO
    {
        public decimal SEQ_NO { get; set; }
        public string REVIEW_PACKING_RULE_ID { get; set; }
    }
}
