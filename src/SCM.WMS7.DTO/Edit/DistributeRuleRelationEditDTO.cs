/*
 * Pairs an INBOUND_TABLE and INBOUND_TABLE_FIELD with an OUTBOUND_TABLE and OUTBOUND_TABLE_FIELD
 * for one line of a distribute rule, identified by GUID and a non-nullable LINE_ID.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class DistributeRuleRelationEditDTO
    {
        public string DISTRIBUTE_RULE_ID { get; set; }
        public string GUID { get; set; }
        public string INBOUND_TABLE { get; set; }
        public string INBOUND_TABLE_FIELD { get; set; }
        public decimal LINE_ID { get; set; }
        public string OUTBOUND_TABLE { get; set; }
        public string OUTBOUND_TABLE_FIELD { get; set; }
    }
}
