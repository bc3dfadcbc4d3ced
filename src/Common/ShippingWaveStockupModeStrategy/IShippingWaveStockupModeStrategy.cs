using System.Collections.Generic;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    /// <summary>
    /// 生成工单备货模式的策略
    /// </summary>
    public interface IShippingWaveStockupModeStrategy
    {
        /// <summary>
        /// 失败结果
        /// </summary>
        List<SyncResult> FailResults { get; }

        /// <summary>
        /// 数据备货
        /// </summary>
        void Stockup();
    }
}
