namespace SCM.WMS7.DTO.Query
{
    public class AllocateRuleDetailQueryDTO
    {
        public string ALLOCATE_RULE_ID { get; set; }
        public string LINE_ID { get; set; }
    }
}
