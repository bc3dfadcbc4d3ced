namespace SCM.WMS7.DTO.Api.Component
{
    public class ComponentRuleDTO
    {
        public string RuleId { get; set; }
        public string RuleType { get; set; }
    }
}
