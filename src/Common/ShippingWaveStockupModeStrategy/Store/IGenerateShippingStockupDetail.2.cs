/*
 * Parameterless GetProcessData returning stockup details paired with decimals as a list of
 * RepeatKeyValuePair rather than a dictionary.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    /// <summary>
    /// 自动处理生成备货任务明细
    /// 用于备货任务的合并
    /// </summary>
    public interface IGenerateShippingStockupDetail
    {
        List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> GetProcessData();
    }
}
