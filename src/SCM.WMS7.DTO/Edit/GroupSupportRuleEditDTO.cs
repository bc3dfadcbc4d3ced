namespace SCM.WMS7.DTO.Edit
{
    public class GroupSupportRuleEditDTO
    {
        public string GROUP_SUPPORT_RULE_ID { get; set; }
    }
}
