/*
 * Holds one line of an exit assign rule: an OUT_LOC, an assign strategy and dimension, and a
 * location and an order constraint id, each carried beside its own list of details.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ExitAssignRuleDetailEditDTO
    {
        public string ASSIGN_DIMENSION { get; set; }
        public string ASSIGN_STRATEGY { get; set; }
        public string EXIT_ASSIGN_RULE_ID { get; set; }
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOC_CONSTRAINT_ID { get; set; }
        /// <summary>
        /// Both detail lists are null until assigned, and nothing here ties them to their ids.
        /// </summary>
        public List<ConstraintsDetailEditDTO> LocConstraintDetails { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public string OUT_LOC { get; set; }
        public List<ConstraintsDetailEditDTO> OrderConstraintDetails { get; set; }
    }
}
