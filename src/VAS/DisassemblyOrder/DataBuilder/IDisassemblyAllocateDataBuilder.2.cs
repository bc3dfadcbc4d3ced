using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.DataBuilder
{
    /// <summary>
    /// Builds pick detail DTOs from inventory for a disassembly order. One overload takes plain
    /// inventory rows. The other maps each inventory row to a decimal quantity. pack and stockup
    /// default to null.
    /// </summary>
    public interface IDisassemblyAllocateDataBuilder
    {
        /// <summary>
        /// 构建
        /// </summary>
        /// <param name="order"></param>
        /// <param name="invs"></param>
        /// <param name="pack"></param>
        /// <param name="stockup"></param>
        /// <returns></returns>
        List<ShippingPickDetailQueryDTO> Builder(disassembly_order order, List<vinventory> invs, PackDetailKey pack = null, production_stockup_detail stockup = null);

        /// <summary>
        /// 构建
        /// </summary>
        /// <param name="order"></param>
        /// <param name="invs"></param>
        /// <param name="pack"></param>
        /// <param name="stockup"></param>
        /// <returns></returns>
        List<ShippingPickDetailQueryDTO> Builder(disassembly_order order, Dictionary<vinventory, decimal> invs,
            PackDetailKey pack = null, production_stockup_detail stockup = null);

    }
}
