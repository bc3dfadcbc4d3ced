/*
 * Builds a snapshot of one shipping order line's owner and SKU, showing how much inventory sits in
 * storage locations and how much of it is already claimed. The order line is looked up first, and
 * every later query is keyed on its owner and SKU. The inventory locations found become the
 * storage location list. That list then filters both the stockup details of open orders and the
 * pending replenishments. Five totals come back in one DTO: stored quantity, available quantity,
 * unconfirmed replenishment quantity, scatter stockup at storage locations and complete-package
 * stockup at any location.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Contract.IService.Waves;
using SCM.WMS7.Contract.Repository;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Excel.WMS7;
using SCM.WMS7.DTO.Waves;
using SCM.WMS7.Model.RepositoryType;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Lop.AchieveReport.SoAccept;
using SCM.WMS7.Service.Common.Lop.AchieveReport.VcAccept;
using SCM.WMS7.Service.ShippingLoad;
using SCM.WMS7.Service.Waves.Lop.ReCalcRule;
using SCMConfig.Log;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// WaveStockupService 备货处理接口
    /// </summary>
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        /// <summary>
        /// 获取库内/整件 备货超出
        /// </summary>
        /// <param name="shippingOrderId">订单单号</param>
        /// <param name="lineId">行号</param>
        /// <returns></returns>
        public StockupExceedInfoDTO GetStockupExceedInfo(string shippingOrderId, decimal lineId)
        {
            // Stays null when the order line does not exist, so callers must handle a null result
            // rather than an all-zero DTO.
            StockupExceedInfoDTO result = null;

            // The line is looked up by its composite key of order id plus line id; only its owner
            // and SKU are used afterwards.
            var shippingOrderDetail = _repo.GetByID<shipping_order_detail>(shippingOrderId, lineId);
            // Inventory rows at the same location are summed, so three rows of 5 and 3 at storage
            // location A and 4 at non-storage B become A=8 and B=4.
            if (shippingOrderDetail != null)
            {
                // 货格数目大于0
                var lotQuantityInfos = _repo.GetByQuery<vinventory>(n => n.OWNER_ID == shippingOrderDetail.OWNER_ID && n.SKU_ID == shippingOrderDetail.SKU_ID && n.INV_QTY > 0).
                                                              GroupBy(n => n.LOC).
                                                              Select(n => new
                                                              {
                                                                  LOC = n.Key,
                                                                  INV_QTY = n.Sum(m => m.INV_QTY),
                                                                  AVAILABLE_QTY = n.Sum(m => m.AVAILABLE_QTY)
                                                              }).
                                                              ToList();
 
                // 查找的虚拟货位
                var lotIds = lotQuantityInfos.Select(n => n.LOC).ToArray();
                // Doubles as the storage location list reused by the stockup and replenishment
                // filters below.
                List<string> storageLocIds = null;
                // With no positive inventory the list is empty, so the storage stockup and
                // replenishment totals come out zero, while complete-package stockup can still be
                // counted.
                if (lotQuantityInfos.Count > 0)
                {
                    // 暂时不考虑逻辑货位的情况
                    storageLocIds = _repo.GetByQuery<location>(n => lotIds.Contains(n.LOC) && n.LOC_USAGE_SC == "StorageLoc").
                                          Select(n => n.LOC).
                                          ToList();

                    // 需要去除虚拟货位
                    if (storageLocIds.Count != lotIds.Length)
                        lotQuantityInfos = lotQuantityInfos.Where(n => storageLocIds.Contains(n.LOC)).ToList();
                }
                else
                    storageLocIds = new List<string>();

                // 查找已备货的订单ID 状态为 新建 部分备货 已备货
                int[] stockupStatus = new int[] { WaveStatus.New, WaveStatus.PartStockup, WaveStatus.Stockup };
                // This query is not filtered by order id, so the requested line itself is included
                // when its own status and stockup quantity match.
                var stockupOrderInfos = _repo.GetByQuery<shipping_order_detail>(n =>
                                                                                                                       stockupStatus.Contains(n.ORDER_STATUS_SC) &&
                                                                                                                       n.OWNER_ID == shippingOrderDetail.OWNER_ID &&
                                                                                                                       n.SKU_ID == shippingOrderDetail.SKU_ID &&
                                                                                                                       n.STOCKUP_QTY > 0).ToList();

                // 查找数量大于0
                shipping_stockup_detail[] stockupDetails = null;
                // Both arrays stay null when no matching order lines or stockup details exist, and
                // the result then reports zero for them.
                shipping_stockup_detail[] piecesStockupDetails = null;
                // Skipping the page query on an empty list avoids building search parameters from
                // no keys.
                if (stockupOrderInfos.Count > 0)
                {
                    // 构建searchparameters
                    SearchParameters searchParameters = stockupOrderInfos.BuildKeyOrGroupSearchParameters((field, d) => field == "SHIPPING_ORDER_ID" ? d.SHIPPING_ORDER_ID : (object)d.LINE_ID, false, "SHIPPING_ORDER_ID", "ORDER_LINE_ID");

                    // The stockup details are matched on their order id and ORDER_LINE_ID against
                    // each order line's SHIPPING_ORDER_ID and LINE_ID.
                    var orderStockupDetailInfos = _repo.GetByPage<shipping_stockup_detail>(searchParameters).
                                                                      ToList();

                    // Scatter details count only at storage locations. Complete-package details
                    // count wherever they sit.
                    if (orderStockupDetailInfos.Count > 0)
                    {
                        // 备货库内散件数量
                        stockupDetails = orderStockupDetailInfos.
                                                Where(n => n.INVENTORY_TYPE_SC == InventoryTypeSC.Scatter && storageLocIds.Contains(n.LOC)).
                                                ToArray();

                        // 备货散件数量
                        piecesStockupDetails = orderStockupDetailInfos.
                                                   Where(n => n.INVENTORY_TYPE_SC == InventoryTypeSC.CompletePackage).
                                                   ToArray();
                    }
                }

                // 获取所有的已经存在的补货工作明细
                var replenishmentStatus = new string[] { ReplenishmentStatus.New.ToString(),
                                                         ReplenishmentStatus.Get.ToString(),
                                                         ReplenishmentStatus.Assign.ToString() };
                // Only replenishments in New, Get or Assign status that start from a storage
                // location holding this SKU are counted.
                var replenishments = _repo.GetByQuery<replenishment>(n => replenishmentStatus.Contains(n.REPLENISHMENT_STATUS_SC) &&
                                                                                    n.OWNER_ID == shippingOrderDetail.OWNER_ID &&
                                                                                    n.SKU_ID == shippingOrderDetail.SKU_ID &&
                                                                                    storageLocIds.Contains(n.FROM_LOC));

                // Evaluated only when there are replenishments, to avoid a location query with no
                // keys.
                if (replenishments.Count > 0)
                {
                    // Destination locations are checked against the same StorageLoc usage code as
                    // the source locations.
                    string[] toLocIds = replenishments.Select(n => n.TO_LOC).ToArray();
                    // A move whose destination is also a storage location is dropped, so only
                    // quantity leaving storage for another kind of location is counted as
                    // unconfirmed.
                    var storageLocs = _repo.GetByQuery<location>(n => toLocIds.Contains(n.LOC) && n.LOC_USAGE_SC == "StorageLoc").
                                            Select(n => n.LOC).
                                            ToList();

                    // 更新replenishments
                    if (storageLocs.Count > 0)
                        replenishments = replenishments.Where(n => !storageLocs.Contains(n.TO_LOC)).ToList();
                }

                // Null availability, task and stockup quantities add as zero. In the example,
                // STORAGE_INV_QTY is 8 because B's 4 was filtered out.
                result = new StockupExceedInfoDTO
                {
                    OWNER_ID = shippingOrderDetail.OWNER_ID,
                    SKU_ID = shippingOrderDetail.SKU_ID,
                    STORAGE_INV_QTY = lotQuantityInfos.Sum(n => n.INV_QTY),
                    STORAGE_AVAILABLE_QTY = lotQuantityInfos.Sum(n => n.AVAILABLE_QTY ?? 0),
                    STORAGE_REPLENISHMENT_UNCONFIRM_QTY = replenishments.Sum(n => n.REP_TASK_QTY ?? 0),
                    STORAGE_STOCKUP_QTY = stockupDetails == null ? 0 : stockupDetails.Sum(n => n.STOCKUP_QTY ?? 0),
                    PIECE_STOCKUP_QTY = piecesStockupDetails == null ? 0 : piecesStockupDetails.Sum(n => n.STOCKUP_QTY ?? 0)
                };
            }

            // Returns null if the line was not found, otherwise the filled DTO.
            return result;
        }
    }
}
