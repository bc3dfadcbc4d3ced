/*
 * Runs a one-click shipping process. It is set up with optional ShippingOrderOptions. Its input is
 * either pick detail query DTOs or a map from decimal keys to nullable decimals.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    /// <summary>
    /// 一键发货，用于其它单据的快捷发货
    /// </summary>
    public interface IOneClickShippingProcess : IProcessor
    {
        void Init(ShippingOrderOptions options = null);
        void SetProcessData(List<ShippingPickDetailQueryDTO> processData);

        /// <summary>
        /// 设置前置数据，例如检货数量
        /// </summary>
        /// <param name="Data"></param>
        void SetProcessData(Dictionary<decimal, decimal?> Data);
    }
}
