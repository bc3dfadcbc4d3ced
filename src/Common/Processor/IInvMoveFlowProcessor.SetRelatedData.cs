/*
 * Step-numbered inventory move flow processor that receives cached move related data and cached
 * owner info through setters, on top of the id-based Exceute and the auto-next flag.
 */
using SCM.WMS7.Common.Tools;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor
{
    public interface IInvMoveFlowProcessor : IFlowProcessor
    {
        /// <summary>
        /// 关联数据
        /// </summary>
        /// <param name="relatedData"></param>
        void SetRelatedData(CacheInvMoveRelatedData relatedData);

        /// <summary>
        /// 拥有数据
        /// </summary>
        /// <param name="ownerData"></param>
        void SetOwnerData(CacheOwnerInfo ownerData);
        int Step { get; }
    }
}
