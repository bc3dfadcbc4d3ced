using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.SkuReplenishmentDataProvide
{
    /// <summary>
    /// 为sku补货提供信息
    /// </summary>
    public interface ISkuReplenishmentDataProvoide
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="skuRep"></param>
        void Init(sku_replenishment skuRep);

        /// <summary>
        /// 获取补货条件的库存数量
        /// </summary>
        /// <returns></returns>
        decimal GetInvQty();

        /// <summary>
        /// 获取库位
        /// </summary>
        /// <returns></returns>
        List<string> GetLocIds();
    }
}
