/*
 * One grouping field of a rotation rule: table and field, its description and an active flag,
 * keyed by rule id and LINE_ID.
 */
namespace SCM.WMS7.DTO.Query
{
    public class RotationRuleGroupQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string GROUP_FIELD { get; set; }
        public string GROUP_FIELD_DESC { get; set; }
        public string IS_ACTIVE { get; set; }
        public string TABLE_NAME { get; set; }
    }
}
