using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 移位流程处理器
    /// </summary>
    public interface IInvOtransferFlowProcessor : IFlowProcessor
    {
        /// <summary>
        /// 设置相关数据
        /// </summary>
        void SetRelatedData(CacheInvOtransferRelatedData relatedData);

        /// <summary>
        /// 设置货主信息
        /// </summary>
        void SetOwnerData(CacheOwnerInfo ownerData);

        /// <summary>
        /// 流程步骤
        /// </summary>
        int Step { get; }
    }
}
