/*
 * Gathers, for one shipping order line's owner and SKU, how much stock sits in storage locations
 * and in the given pick locations, together with quantity already stocked up and open
 * replenishment moving between them. Inventory is summed per location first, and that location set
 * decides which stock-up details and replenishments count as storage-side. Stock-up details are
 * fetched through the order lines that still hold stock-up quantity, then split by location. All
 * totals are packed into one DTO, with one entry per requested pick location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.Core.Serialization;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Business;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Inbound;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IBusiness;
using static SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        /// <summary>
        /// 获取拣货超量库存信息列表（按储位分组）
        /// </summary>
        /// <param name="shippingOrderId">出库单</param>
        /// <param name="lineId">出库单明细</param>
        /// <param name="pieceLocIds">拣货储位列表</param>
        /// <returns></returns>
        public StockupExceedByLocInfoDTO GetStockupExceedInfoGroupLoc(string shippingOrderId, decimal lineId, List<string> pieceLocIds)
        {
            // Looks the line up by its composite key of order id and line id; its owner and SKU
            // scope every query below.
            var orderDetail = _repo.GetByID<shipping_order_detail>(shippingOrderId, lineId);

            if (orderDetail == null)
                return null;

            //计算出整板可提供库存数量
            var storageInvList = _repo.GetByQuery<vinventory>(n => n.OWNER_ID == orderDetail.OWNER_ID && n.SKU_ID == orderDetail.SKU_ID && n.INV_QTY > 0, true).GroupBy(n => n.LOC).Select(n => new
            {
                LOC = n.Key,
                INV_QTY = n.Sum(m => m.INV_QTY),
                AVAILABLE_QTY = n.Sum(m => m.AVAILABLE_QTY)
            }).ToList();

            // Each location appears once here because the inventory was grouped by LOC above, so
            // the count check below can compare distinct locations.
            List<string> lotIds = storageInvList.Select(n => n.LOC).ToArray().ToList();
            // Pick-location inventory is taken before the storage filter, so a pick location keeps
            // its stock even if it is not a storage location.
            var pieceInvs = storageInvList.Where(n => pieceLocIds.Contains(n.LOC)).ToList();
            List<string> storageLocIds = null;
            //过滤出非打包区的储位
            if (storageInvList.Count > 0)
            {
                // Example: inventory at A, S1 and S2, where only S1 and S2 are StorageLoc, gives 2
                // against 3, so A is dropped and the storage totals cover S1 and S2 only.
                storageLocIds = _repo.GetByQuery<location>(n => lotIds.Contains(n.LOC) && n.LOC_USAGE_SC == "StorageLoc", true).Select(n => n.LOC).ToList();

                if (storageLocIds.Count != lotIds.Count)
                    storageInvList = storageInvList.Where(n => storageLocIds.Contains(n.LOC)).ToList();
            }
            else
            {
                // An empty list rather than null keeps the Contains calls on storage locations
                // below from failing.
                storageLocIds = new List<string>();
            }

            //计算出整板已拣货未出库数量
            var stockupStatus = new int[] { OrderStatus.New, WaveStatus.PartStockup, WaveStatus.Stockup };
            // Takes lines from every order in these statuses for the same owner and SKU, not just
            // the current order.
            var stockupList = _repo.GetByQuery<shipping_order_detail>(n => stockupStatus.Contains(n.ORDER_STATUS_SC) && n.OWNER_ID == orderDetail.OWNER_ID && n.SKU_ID == orderDetail.SKU_ID && n.STOCKUP_QTY > 0, true).ToList();
            // Both lists stay null when nothing is stocked up; the result treats null as zero.
            List<shipping_stockup_detail> storageStockups = null;
            List<shipping_stockup_detail> pieceStockups = null;
            if (stockupList.Count > 0)
            {
                // The selector returns SHIPPING_ORDER_ID for that field name and LINE_ID for any
                // other name, so ORDER_LINE_ID on the stock-up detail is matched against the order
                // line's LINE_ID.
                var searchParameters = CommonMethod.BuildKeyOrGroupSearchParameters(stockupList, (string field, shipping_order_detail d) =>
                {
                    if (field == "SHIPPING_ORDER_ID")
                        return d.SHIPPING_ORDER_ID;
                    return d.LINE_ID;
                }, needGroup: false, "SHIPPING_ORDER_ID", "ORDER_LINE_ID");

                var pieceList = _repo.GetByPage<shipping_stockup_detail>(searchParameters).ToList();

                if (pieceList.Count > 0)
                {
                    // The two splits are independent, so a pick location that is also a StorageLoc
                    // counts on both sides.
                    storageStockups = pieceList.Where(n => storageLocIds.Contains(n.LOC)).ToList();

                    pieceStockups = pieceList.Where(n => pieceLocIds.Contains(n.LOC)).ToList();
                }
            }


            //计算出整补货数量
            var replenishmentStatus = new string[] { ReplenishmentStatus.New.ToString(), ReplenishmentStatus.Get.ToString(), ReplenishmentStatus.Assign.ToString() };

            // Only replenishments whose source is a storage location with inventory are
            // considered.
            var replenishments = _repo.GetByQuery<replenishment>(n => replenishmentStatus.Contains(n.REPLENISHMENT_STATUS_SC) && n.OWNER_ID == orderDetail.OWNER_ID && n.SKU_ID == orderDetail.SKU_ID && storageLocIds.Contains(n.FROM_LOC), true).ToList();

            if (replenishments.Count > 0)
            {
                //过滤出非打包区的储位
                var replenLotIds = replenishments.Select(n => n.TO_LOC).ToArray();
                // If any destination is a StorageLoc, only replenishments into the requested pick
                // locations are kept; otherwise all are kept. This narrowing also changes the
                // storage-side unconfirmed total.
                if (_repo.GetByQuery<location>(n => replenLotIds.Contains(n.LOC) && n.LOC_USAGE_SC == "StorageLoc", true).Select(n => n.LOC).ToList().Count > 0)
                    replenishments = replenishments.Where(n => pieceLocIds.Contains(n.TO_LOC)).ToList();
            }


            // Nullable sums fall back to zero. Pick entries follow the order of pieceLocIds, a
            // location with no rows gets zeros, and a repeated id gives a repeated entry.
            var result = new StockupExceedByLocInfoDTO
            {
                OWNER_ID = orderDetail.OWNER_ID,
                SKU_ID = orderDetail.SKU_ID,
                STORAGE_INV_QTY = storageInvList.Sum(n => n.INV_QTY),
                STORAGE_AVAILABLE_QTY = storageInvList.Sum(n => n.AVAILABLE_QTY) ?? 0,
                STORAGE_REPLENISHMENT_UNCONFIRM_QTY = replenishments.Sum(n => n.REP_TASK_QTY) ?? 0,
                STORAGE_STOCKUP_QTY = storageStockups == null ? 0 : storageStockups.Sum(n => n.STOCKUP_QTY) ?? 0,
                PIECE_EXCEED_INFO_LIST = pieceLocIds.Select(n =>
                {
                    return new PieceStockupExceedByLocInfoDTO
                    {
                        LOC = n,
                        PIECE_AVAILABLE_QTY = pieceInvs.Where(m => m.LOC == n).Sum(m => m.AVAILABLE_QTY) ?? 0,
                        PIECE_INV_QTY = pieceInvs.Where(m => m.LOC == n).Sum(m => m.INV_QTY),
                        PIECE_REPLENISHMENT_UNCONFIRM_QTY = replenishments.Where(m => m.TO_LOC == n).Sum(m => m.REP_TASK_QTY) ?? 0,
                        PIECE_STOCKUP_QTY = pieceStockups == null ? 0 : pieceStockups.Where(m => m.LOC == n).Sum(m => m.STOCKUP_QTY) ?? 0,
                        PIECE_STOCKUP_TASK_QTY = pieceStockups == null ? 0 : pieceStockups.Where(m => m.LOC == n).Sum(m => m.TASK_QTY) ?? 0
                    };
                }).ToList()
            };
            // Returns null only when the order line is missing; otherwise every quantity field is
            // filled, zero where no rows matched.
            return result;
        }
    }
}
