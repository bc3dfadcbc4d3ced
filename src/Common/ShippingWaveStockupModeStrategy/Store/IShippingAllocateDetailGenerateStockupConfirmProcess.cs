/*
 * Returns production stock-up details mapped to decimal values, and converts its data into pick
 * detail query DTOs through ToSPD.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    /// <summary>
    /// 根据备货工单的确认数据 创建对应的工单数据接口
    /// </summary>
    public interface IShippingAllocateDetailGenerateStockupConfirmProcess
    {
        /// <summary>
        /// 产生过工单初设数据
        /// </summary>
        Dictionary<production_stockup_detail, decimal> GetProcessData();

        /// <summary>
        /// Takes no arguments, so it works only on the data the implementation already holds.
        /// </summary>
        List<ShippingPickDetailQueryDTO> ToSPD();
    }
}
