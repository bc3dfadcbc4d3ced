/*
 * Parameterless GetProcessData returning ShippingPickDetailQueryDTO items;
 * IStockupGenerateShippingAllocateDetailProcess extends this contract with an Init step.
 */
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    /// <summary>
    /// 生成出库分配的处理类接口
    /// 输出TMS下所有生成出库分配的操作调用方法集合
    /// </summary>
    public interface IGenerateShippingAllocateDetailProcess
    {
        List<ShippingPickDetailQueryDTO> GetProcessData();
    }
}
