namespace SCM.WMS7.Service.Common.Tally.Strategy
{
    public interface ITallyStrategy
    {
        /// <summary>
        /// Sets the owner and SKU that CalcGroupId uses, since CalcGroupId takes no arguments.
        /// </summary>
        void Init(string ownerId, string skuId);

        /// <summary>
        /// 根据商品计算分组ID
        /// </summary>
        /// 考虑特殊商品(SKU)的计数分组
        /// 历史分组 + 规则调整 => 绑定关系
        int? CalcGroupId();
    }
}
