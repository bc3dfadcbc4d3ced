namespace SCM.WMS7.DTO.Edit
{
    public class GroupSupportStrategyEditDTO
    {
        public string GROUP_SUPPORT_STRATEGY_ID { get; set; }
    }
}
