/*
 * Stockup mode strategy for shipping waves: Stockup runs the stockup and FailResults exposes the
 * failed SyncResult entries.
 */
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    /// <summary>
    /// 出库波次的备货模式策略接口
    /// </summary>
    public interface IShippingWaveStockupModeStrategy
    {
        /// <summary>
        /// 产生失败的结果
        /// </summary>
        List<SyncResult> FailResults { get; }

        #region 备货单执行
        void Stockup();
        #endregion
    }
}
