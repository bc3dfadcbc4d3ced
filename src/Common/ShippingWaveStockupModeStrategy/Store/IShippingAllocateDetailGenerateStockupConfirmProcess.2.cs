/*
 * GetProcessData maps production_stockup_detail entries to decimals, and ToSPD returns
 * ShippingPickDetailQueryDTO items.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    public interface IShippingAllocateDetailGenerateStockupConfirmProcess
    {
        Dictionary<production_stockup_detail, decimal> GetProcessData();

        List<ShippingPickDetailQueryDTO> ToSPD();
    }
}
