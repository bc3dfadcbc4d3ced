using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.SkuMutex
{
    /// <summary>
    /// 复核区互斥相关服务
    /// </summary>
    public class SkuReviewMutexService : SkuMutexServiceBase
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity"></param>
        public SkuReviewMutexService(IWmsWorkContext unity) : base(unity)
        {
        }
        /// <summary>
        /// 初始化商品复核行为互斥
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        public override void InitSku(string ownerId, string skuId)
        {
            // Loads the SKU's mutex rules under the Review type, so review-area checks use their
            // own set of rules.
            InitSku(ownerId, skuId, SkuMutexType.Review);
        }
    }
}
