using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor
{
    /// <summary>
    /// 超发库位处理接口
    /// </summary>
    public interface IExceedLocProcess
    {
        /// <summary>
        /// 获取超发目标货位
        /// </summary>
        List<string> ToLocs { get; }

        /// <summary>
        /// 获取商品的补货设置
        /// </summary>
        sku_replenishment GetSkuRep(string toLoc);
    }
}
