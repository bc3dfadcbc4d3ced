/*
 * Turns inventory picks for one assembly BOM line into pick-detail rows. The two convenience
 * overloads reduce their inventory input to a dictionary of location/lot/LPN/case/key-lot keys and
 * quantities. The third builds one row per entry, copying order fields from the BOM line and pack
 * fields from the given or a default pack.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor.DataBuilder
{
    /// <summary>
    /// 组装生成拣配数据
    /// </summary>
    public class DefaultAssemblyAllocateDataBuilder : IAssemblyAllocateDataBuilder
    {
        /// <summary>
        /// 生成拣配数据
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="invs"></param>
        /// <param name="pack"></param>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> Builder(assembly_bom_detail detail, List<vinventory> invs, PackDetailKey pack = null)
        {
            // The quantity taken is the row's whole available quantity, with null counted as 0.
            // This overload passes no stock-up line, so its rows get no STOCKUP_GUID. ToDictionary
            // throws on duplicate keys under InvKey's equality.
            return Builder(detail, invs.ToDictionary(n => new InvKey()
            {
                LOT = n.LOT,
                LOC = n.LOC,
                LPN_ID = n.LPN_ID,
                CASE_ID = n.CASE_ID,
                KEY_LOT = n.KEY_LOT
            }, n => n.AVAILABLE_QTY.GetValueOrDefault()), pack);
        }

        public List<ShippingPickDetailQueryDTO> Builder(assembly_bom_detail detail, Dictionary<vinventory, decimal> invs, PackDetailKey pack = null, production_stockup_detail s = null)
        {
            // Caller-chosen quantities are kept; only the key is reduced to the five inventory
            // fields.
            return Builder(detail, invs.ToDictionary(n => new InvKey()
            {
                LOT = n.Key.LOT,
                LOC = n.Key.LOC,
                LPN_ID = n.Key.LPN_ID,
                CASE_ID = n.Key.CASE_ID,
                KEY_LOT = n.Key.KEY_LOT
            }, n => n.Value), pack, s);
        }

        /// <summary>
        /// 生成拣配数据
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="invKeys"></param>
        /// <param name="pack"></param>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> Builder(assembly_bom_detail detail, Dictionary<InvKey, decimal> invKeys, PackDetailKey pack = null, production_stockup_detail stockup = null)
        {
            // Without a pack, quantities are treated as single units: pack quantity 1 with the
            // same unit for UOM and EA UOM.
            if (pack == null)
            {
                pack = new PackDetailKey()
                {
                    PACK_ID = "STD",
                    PACK_QTY = 1M,
                    UOM_ID = "EA",
                    EA_UOM_ID = "EA"
                };
            }

            // One row per entry, in dictionary order; an empty dictionary gives an empty list.
            // E.g. {LOC A, LOT L: 5} gives one row with ALLOCATED_QTY 5 and, with no pack,
            // PACK_QTY 1.
            return invKeys.Select(n =>
            {
                var pickDetail = new ShippingPickDetailQueryDTO()
                {
                    SHIPPING_ORDER_ID = detail.ASSEMBLY_ID,
                    ORDER_LINE_ID = detail.LINE_ID,
                    OWNER_ID = detail.OWNER_ID,
                    SKU_ID = detail.SKU_ID,
                    SKU_NAME = detail.SKU_NAME,
                    LOC = n.Key.LOC,
                    LOT = n.Key.LOT,
                    LPN_ID = n.Key.LPN_ID,
                    CASE_ID = n.Key.CASE_ID,
                    KEY_LOT = n.Key.KEY_LOT,
                    ALLOCATED_QTY = n.Value,
                    EDI_SYNC_FLG = "N",
                    PACK_ID = pack.PACK_ID,
                    PACK_QTY = pack.PACK_QTY,
                    UOM_ID = pack.UOM_ID,
                    EA_UOM_ID = pack.EA_UOM_ID,
                };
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
