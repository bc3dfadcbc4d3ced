using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.SkuMutex
{
    /// <summary>
    /// 收货互斥相关服务
    /// </summary>
    public class SkuReceivingMutexService: SkuMutexServiceBase
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity"></param>
        public SkuReceivingMutexService(IWmsWorkContext unity) : base(unity)
        {
        }
        /// <summary>
        /// 初始化商品收货互斥
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        public override void InitSku(string ownerId, string skuId)
        {
            // Loads the SKU's mutex rules under the Receiving type, instead of the putaway or
            // review type.
            InitSku(ownerId, skuId, SkuMutexType.Receiving);
        }
    }
}
