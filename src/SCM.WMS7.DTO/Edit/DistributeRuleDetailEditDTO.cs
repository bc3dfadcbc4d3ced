namespace SCM.WMS7.DTO.Edit
{
    public class DistributeRuleDetailEditDTO
    {
        public string DISTRIBUTE_RULE_ID { get; set; }
        public int LINE_ID { get; set; }
    }
}
