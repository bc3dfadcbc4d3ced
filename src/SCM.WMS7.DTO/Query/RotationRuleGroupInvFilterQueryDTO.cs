/*
 * Relates an inventory field to a filter table and filter field under an operator, for one
 * rotation rule line.
 */
namespace SCM.WMS7.DTO.Query
{
    public class RotationRuleGroupInvFilterQueryDTO
    {
        public string FILTER_FIELD { get; set; }
        public string FILTER_TABLE { get; set; }
        public string INV_FIELD { get; set; }
        public decimal LINE_ID { get; set; }
        public string OPERATOR { get; set; }
        public string ROTATION_RULE_ID { get; set; }
    }
}
