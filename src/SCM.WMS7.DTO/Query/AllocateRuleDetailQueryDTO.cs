namespace SCM.WMS7.DTO.Query
{
    public class AllocateRuleDetailQueryDTO
    {
        public string ALLOCATE_RULE_ID { get; set; }
        public decimal LINE_ID { get; set; }
    }
}
