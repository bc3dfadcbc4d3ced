/*
 * Binds the shared SKU mutex initialisation of SkuMutexServiceBase to the 有集货线路货主SKU互斥 mutex type,
 * so callers pass only owner and SKU.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.SkuMutex
{
    /// <summary>
    /// 有集货线路货主SKU互斥
    /// </summary>
    public class SkuPalletizedMutexService : SkuMutexServiceBase
    {
        public SkuPalletizedMutexService(IWmsWorkContext unity) : base(unity)
        {
        }

        public override void InitSku(string ownerId, string skuId)
        {
            InitSku(ownerId, skuId, SkuMutexType.有集货线路货主SKU互斥);
        }
    }
}
