namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    /// <summary>
    /// 组规则配置
    /// </summary>
    public class PutawayLocGroupProvider
    {
        /// <summary>
        /// 规则条件
        /// </summary>
        public string RuleCondition { get; set; }
        /// <summary>
        /// 组标识
        /// </summary>
        public string GroupIdentify { get; set; }
    }
}
