/*
 * Turns inventory picks for one VAS order line into pick-detail rows, one per inventory entry,
 * with order fields from the line and pack fields from the given or a default pack. The list
 * overload reduces inventory rows to key/quantity pairs and delegates to the InvKey overload. The
 * vinventory-dictionary overload builds rows itself, filling inventory fields through Extend.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor.DataBuilder
{
    /// <summary>
    /// 组装生成拣配数据
    /// </summary>
    public class DefaultVasOrderAllocateDataBuilder : IVasOrderAllocateDataBuilder
    {
        /// <summary>
        /// 生成拣配数据
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="invs"></param>
        /// <param name="pack"></param>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> Builder(vas_order_detail detail, List<vinventory> invs, PackDetailKey pack = null)
        {
            // Each row's whole available quantity is taken, with null counted as 0, and no
            // stock-up line is passed. ToDictionary throws if two rows give equal keys under
            // InvKey's equality.
            return Builder(detail, invs.ToDictionary(n => new InvKey()
            {
                LOT = n.LOT,
                LOC = n.LOC,
                LPN_ID = n.LPN_ID,
                CASE_ID = n.CASE_ID,
                KEY_LOT = n.KEY_LOT
            }, n => n.AVAILABLE_QTY.GetValueOrDefault()), pack);
        }

        public List<ShippingPickDetailQueryDTO> Builder(vas_order_detail detail, Dictionary<vinventory, decimal> invs, PackDetailKey pack = null, production_stockup_detail s = null)
        {
            // Same default as the InvKey overload: pack quantity 1 with the same unit for UOM and
            // EA UOM.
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

            return invs.Select(n =>
            {
                var pickDetail = new ShippingPickDetailQueryDTO();
                // LOC, LOT, LPN_ID and CASE_ID are not assigned in this overload, so they hold
                // whatever Extend copied from the inventory row. The fields set below come after
                // it and replace anything Extend put there.
                pickDetail.Extend(n.Key);
                pickDetail.SHIPPING_ORDER_ID = detail.VAS_ORDER_ID;
                pickDetail.ORDER_LINE_ID = detail.LINE_ID;
                pickDetail.OWNER_ID = detail.OWNER_ID;
                pickDetail.SKU_ID = detail.SKU_ID;
                pickDetail.SKU_NAME = detail.SKU_NAME;
                // The dictionary value, not the inventory row's available quantity, is the
                // allocated amount.
                pickDetail.ALLOCATED_QTY = n.Value;
                pickDetail.EDI_SYNC_FLG = "N";
                pickDetail.PACK_ID = pack.PACK_ID;
                pickDetail.PACK_QTY = pack.PACK_QTY;
                pickDetail.UOM_ID = pack.UOM_ID;
                pickDetail.EA_UOM_ID = pack.EA_UOM_ID;
                // Read after Extend, so the targets mirror the case and LPN that Extend filled.
                pickDetail.TO_CASE_ID = pickDetail.CASE_ID;
                pickDetail.TO_LPN_ID = pickDetail.LPN_ID;
                if (s != null)
                {
                    pickDetail.STOCKUP_GUID = s.GUID;
                }
                return pickDetail;
            }).ToList();
        }

        public List<ShippingPickDetailQueryDTO> Builder(vas_order_detail detail, Dictionary<InvKey, decimal> invKeys, PackDetailKey pack = null, production_stockup_detail stockup = null)
        {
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

            // One row per entry; empty input gives an empty list. E.g. {LOC B, LOT L2: 3} with
            // PACK_QTY 12 gives one row with ALLOCATED_QTY 3 and PACK_QTY 12, because
            // ALLOCATED_QTY is not scaled by the pack.
            return invKeys.Select(n =>
            {
                var pickDetail = new ShippingPickDetailQueryDTO()
                {
                    SHIPPING_ORDER_ID = detail.VAS_ORDER_ID,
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
