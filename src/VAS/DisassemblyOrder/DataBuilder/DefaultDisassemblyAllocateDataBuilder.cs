using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.DataBuilder
{
    /// <summary>
    /// Turns sorted inventory into allocate-and-pick rows for a disassembly order, as
    /// DefaultVasOrderAllocateDataBuilder does for VAS lines: the order id stands in the
    /// SHIPPING_ORDER_ID of each row.
    /// </summary>
    public class DefaultDisassemblyAllocateDataBuilder : IDisassemblyAllocateDataBuilder
    {
        /// <summary>Each inventory row is allocated with its whole available quantity (null counts as 0).</summary>
        public List<ShippingPickDetailQueryDTO> Builder(disassembly_order order, List<vinventory> invs, PackDetailKey pack = null, production_stockup_detail stockup = null)
        {
            return Builder(order, invs.ToDictionary(n => n, n => n.AVAILABLE_QTY.GetValueOrDefault()), pack, stockup);
        }

        public List<ShippingPickDetailQueryDTO> Builder(disassembly_order order, Dictionary<vinventory, decimal> invs, PackDetailKey pack = null, production_stockup_detail stockup = null)
        {
            if (pack == null)
            {
                // With no pack given, rows default to single units (STD, 1, EA), as for VAS orders.
                pack = new PackDetailKey()
                {
                    PACK_ID = "STD",
                    PACK_QTY = 1M,
                    UOM_ID = "EA",
                    EA_UOM_ID = "EA"
                };
            }

            return invs.Select(n =>
            {
                var pickDetail = new ShippingPickDetailQueryDTO();
                // The inventory fields are copied first; the order and pack fields below overwrite
                // any copied values of the same name.
                pickDetail.Extend(n.Key);
                pickDetail.SHIPPING_ORDER_ID = order.DISASSEMBLY_ID;
                pickDetail.OWNER_ID = order.OWNER_ID;
                pickDetail.SKU_ID = order.SKU_ID;
                pickDetail.SKU_NAME = order.SKU_NAME;
                pickDetail.ALLOCATED_QTY = n.Value;
                pickDetail.EDI_SYNC_FLG = "N";
                pickDetail.PACK_ID = pack.PACK_ID;
                pickDetail.PACK_QTY = pack.PACK_QTY;
                pickDetail.UOM_ID = pack.UOM_ID;
                pickDetail.EA_UOM_ID = pack.EA_UOM_ID;
                pickDetail.TO_CASE_ID = pickDetail.CASE_ID;
                pickDetail.TO_LPN_ID = pickDetail.LPN_ID;
                if (stockup != null)
                {
                    pickDetail.STOCKUP_GUID = stockup.GUID;
                }
                return pickDetail;
            }).ToList();
        }
    }
}
