namespace SCM.WMS7.Service.Common.Tally.Strategy
{
    /// <summary>
    /// 理货策略标准接口
    /// </summary>
    public interface ITallyStrategy
    {
        /// <summary>
        /// 设置输入数据
        /// </summary>
        void Init(string ownerId, string skuId);

        /// <summary>
        /// 计算理货组ID
        /// </summary>
        int? CalcGroupId();
    }
}
