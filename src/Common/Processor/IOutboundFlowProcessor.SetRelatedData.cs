using SCM.WMS7.Common.Tools;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// Related data and owner data arrive through setters, not through Exceute.
    /// </summary>
    public interface IOutboundFlowProcessor : IFlowProcessor
    {
        /// <summary>
        /// 关联数据
        /// </summary>
        /// <param name="relatedData"></param>
        void SetRelatedData(ShippingOrderRelatedData relatedData);


        /// <summary>
        /// 拥有数据
        /// </summary>
        /// <param name="ownerData"></param>
        void SetOwnerData(CacheOwnerInfo ownerData);

        /// <summary>
        /// Step number, the same number the factory uses to create outbound flows.
        /// </summary>
        int Step { get; }
    }
}
