namespace SCM.WMS7.DTO.Other
{
    public abstract class DataDefaultRuleRelatedData
    {
        public bool IsNewReister { get; set; }
        public string RuleId { get; set; }
    }
}
