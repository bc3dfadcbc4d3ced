/*
 * Declares two GetProcessData overloads: a parameterless one that returns shipping order edit
 * DTOs, and one that maps shipping order details to pick detail query DTOs.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    /// <summary>
    /// 生成一单一品生生成工单明细相关的数据的处理
    /// </summary>
    public interface IGenerateBatchShippingOrderProcess
    {
        /// <summary>
        /// 备货单发运单明细编辑数据
        /// </summary>
        List<ShippingOrderEditDTO> GetProcessData();

        /// <summary>
        /// Has the same signature as the overload in IGenerateShippingOrderProcess.
        /// </summary>
        List<ShippingPickDetailQueryDTO> GetProcessData(List<shipping_order_detail> orderDetails);
    }
}
