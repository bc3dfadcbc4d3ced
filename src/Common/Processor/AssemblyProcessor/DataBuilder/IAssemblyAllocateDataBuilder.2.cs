/*
 * Builds shipping pick detail DTOs for one assembly BOM detail. Inventory arrives as a list of
 * rows, a map from inventory row to quantity, or a map from inventory key to quantity; pack and
 * stockup detail are optional and default to null, and the list form takes no stockup detail.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor.DataBuilder
{
    public interface IAssemblyAllocateDataBuilder
    {
        List<ShippingPickDetailQueryDTO> Builder(
            assembly_bom_detail detail,
            List<vinventory> invs,
            PackDetailKey pack = null);

        List<ShippingPickDetailQueryDTO> Builder(
            assembly_bom_detail detail,
            Dictionary<vinventory, decimal> invs,
            PackDetailKey pack = null,
            production_stockup_detail s = null);

        List<ShippingPickDetailQueryDTO> Builder(
            assembly_bom_detail detail,
            Dictionary<InvKey, decimal> invKeys,
            PackDetailKey pack = null,
            production_stockup_detail s = null);
    }
}
