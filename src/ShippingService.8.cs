/*
 * Validates selected outbound orders line by line and sends each order that passes to a remote
 * pre-delivery endpoint, returning failure records only. Sets or clears assignment fields on pick
 * detail rows and on stockup detail rows, and returns one SyncResult per processed row with IS_OK
 * "Y" or "N". Two lazily cached lists hold active BOM headers for the SKUs and owners in Details,
 * and those headers' component rows ordered by SEQ_NO. BomDetails reads through Boms, so headers
 * always load first. CheckSplitDetail uses both caches to confirm that a New detail line has a BOM
 * whose components all have a SKU and a pack with EAPack.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.FrameWorkCore.CoreEx.Json;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.EventHandlers;
using SCM.WMS7.DTO.Other;
using System.Linq;
using SCM.WMS7.Service.Common.BilTools;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.EventHandlers.StatementOfAccount;
using SCM.WMS7.DTO.Rsp;
using SCM.WMS7.Service.Enums;
using SCM.WMS7.Service.CommonEntity;
using WMS.Service.SharedEvents;
using OperHelper.Core;
using OperHelper.Core.Const;
using Microsoft.Extensions.Logging;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库单Service
    /// </summary>
    public partial class ShippingService : IShippingService, IAppService
    {
        /// <summary>
        /// 手工预配
        /// </summary>
        /// <param name="shippingIds">出库单ID列表</param>
        /// <param name="status">允许的状态列表</param>
        /// <returns>返回结果集</returns>
        public List<SyncResult> PreDeliveryByWarehouse(List<string> shippingIds, List<int> status)
        {
            // Used only in the ratio check below, as a multiplier on SOD_UDF9 divided by
            // PICKED_QTY.
            int piecePerBigBox = 100; //小箱数/大箱，100
            List<SyncResult> list = new List<SyncResult>();
            // Details are then loaded only for ids that matched an order row, so unknown ids never
            // pull detail lines.
            List<shipping_order> shippingOrders = _crud.GetByQuery<shipping_order>(s => shippingIds.Contains(s.SHIPPING_ORDER_ID), true);
            List<string> orderIds = shippingOrders.Select(p => p.SHIPPING_ORDER_ID).ToList();
            List<v_shipping_detail_list> shippingOrderDetails = _crud.GetByQuery<v_shipping_detail_list>(s => orderIds.Contains(s.SHIPPING_ORDER_ID), true);
            List<string> skuIds = shippingOrderDetails.Select(d => d.SKU_ID).Distinct().ToList();
            List<string> ownerIds = shippingOrderDetails.Select(d => d.OWNER_ID).Distinct().ToList();
            // SKU ids and owner ids are filtered separately, so rows for unrelated SKU and owner
            // pairs can load; the per-line lookups below match both keys together.
            List<sku_udf> listSkuUdf = _crud.GetByQuery<sku_udf>(s => skuIds.Contains(s.SKU_ID) && ownerIds.Contains(s.OWNER_ID), true);
            List<sku> listSku = _crud.GetByQuery<sku>(s => skuIds.Contains(s.SKU_ID) && ownerIds.Contains(s.OWNER_ID), true);
            // The endpoint URL is built by swapping the "SCM.WMS7.Apis" segment of the configured
            // URL for another path. One client is reused for every order.
            Proxy.ServiceClient apiService = new Proxy.ServiceClient(QuantumFrameWorkCoreConfig.GetApiUrl("SCM.WMS7.Apis").Replace("SCM.WMS7.Apis", "SCM.Customization/SOLTETOR.WebUI") + "/api/WMSPreShipment/ExecutePrDelivery");
            // The loop walks the requested ids rather than the loaded rows, so a missing id is
            // still reported. A duplicated id is checked and pushed twice.
            foreach (var item in shippingIds)
            {
                var data = shippingOrders.FirstOrDefault(o => o.SHIPPING_ORDER_ID == item);
                if (data == null)
                {
                    list.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("Outbound_000468"), item) });
                    continue;
                }
                // Orders whose ORDER_STATUS_SC is not in the caller's allowed list are rejected
                // before any line is checked.
                if (!status.Contains(data.ORDER_STATUS_SC))
                {
                    list.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("Outbound_000469"), item) });
                    continue;
                }
                var detailList = shippingOrderDetails.FindAll(d => d.SHIPPING_ORDER_ID == item);
                if (detailList == null || !detailList.Any())
                {
                    list.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("Outbound_000470"), item) });
                    continue;
                }
                // Set on the first failing line. Only that one failure is reported for the order,
                // and the order is never pushed.
                bool doNext = false;
                foreach (var detail in detailList)
                {
                    // Every line must carry SOD_UDF9, even when the ratio check below does not
                    // apply to its SKU.
                    if (string.IsNullOrEmpty(detail.SOD_UDF9))
                    {
                        doNext = true;
                        list.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("Outbound_000471"), item, detail.LINE_ID) });
                        break;
                    }
                    var sku = listSku.FirstOrDefault(s => s.SKU_ID == detail.SKU_ID && s.OWNER_ID == detail.OWNER_ID);
                    if (sku == null)
                    {
                        doNext = true;
                        list.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("Outbound_000472"), item, detail.LINE_ID, detail.SKU_ID, detail.OWNER_ID) });
                        break;
                    }
                    var skuudf = listSkuUdf.FirstOrDefault(s => s.SKU_ID == detail.SKU_ID && s.OWNER_ID == detail.OWNER_ID);
                    // The ratio check runs only when a sku_udf row exists with a non-empty
                    // SKU_UDF2. Otherwise the line passes once its sku row is found.
                    if (skuudf != null && !string.IsNullOrEmpty(skuudf.SKU_UDF2))
                    {
                        //校验：SOD_UDF9/拣货数量*小箱数 需大于等于 SKU的SKU_UDF2
                        decimal sod_udf9 = 0, sku_udf2 = 0;
                        if (!decimal.TryParse(detail.SOD_UDF9, out sod_udf9))
                        {
                            list.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("Outbound_000473"), item, detail.LINE_ID) });
                            doNext = true;
                            break;
                        }
                        // An unparseable SKU_UDF2 and a failed ratio check both report message
                        // Outbound_000474, so the two causes look the same to the caller.
                        if (!decimal.TryParse(skuudf.SKU_UDF2, out sku_udf2))
                        {
                            list.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("Outbound_000474"), item, detail.LINE_ID) });
                            doNext = true;
                            break;
                        }
                        // A PICKED_QTY of 0 fails the check for this order only. Example: SOD_UDF9 = 3, PICKED_QTY
                        // = 60 gives 3 / 60 * 100 = 5, so a SKU_UDF2 of 5 passes and 6 fails.
                        if (detail.PICKED_QTY == 0 || !((sod_udf9 / detail.PICKED_QTY * piecePerBigBox) >= sku_udf2))
                        {
                            list.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("Outbound_000474"), item, detail.LINE_ID) });
                            doNext = true;
                            break;
                        }
                    }
                }
                // Skips the push for an order with a failing line, leaving its single failure
                // record as the only trace.
                if (doNext) continue;
                try
                {
                    // Posts an anonymous object with one member named item, holding the order id,
                    // to the prebuilt URL, with an empty relative path.
                    SimpleJsonData rtnObj = apiService.Push<SimpleJsonData, object>("", new { item });
                    // Success needs a non-null reply with Flag true. A successful order adds
                    // nothing to the list, so an empty result means every order was pushed.
                    if (rtnObj != null && rtnObj.Flag)
                    {
                        continue;
                    }
                    // A null reply still reaches this line, and rtnObj?.Msg then fills the message
                    // placeholder with null.
                    list.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("Outbound_000475"), item, rtnObj?.Msg) });
                }
                catch (Exception ex)
                {
                    // The exception is caught per order, so the remaining ids are still validated
                    // and pushed.
                    list.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("Outbound_000475"), item, ex.Message) });
                }
            }
            return list;
        }
        /// <summary>
        /// 捡货任务指派
        /// </summary>
        /// <param name="taskAssignmentDto"></param>
        /// <returns></returns>
        public List<SyncResult> SavePickTaskAssignment(TaskAssignmentEditDTO taskAssignmentDto)
        {
            List<SyncResult> list = new List<SyncResult>();
            // PickIds is a comma-separated string. Ids with no matching row produce no result
            // entry, because the loop walks the loaded rows.
            List<string> pickIdList = taskAssignmentDto.PickIds.Split(',').ToList();
            List<shipping_pick_detail> pickList = _crud.GetByQuery<shipping_pick_detail>(p => pickIdList.Contains(p.PICK_ID), true);
            foreach (var item in pickList)
            {
                try
                {
                    item.ASSIGN_BY = taskAssignmentDto.ASSIGN_BY;
                    item.ASSIGN_DATE = taskAssignmentDto.ASSIGN_DATE;
                    item.IS_ASSIGN = "Y";
                    // The audit fill and the update run inside the per-row try, so a failure is
                    // recorded against this PICK_ID and the loop moves on to the next row.
                    _baseDataEx.AutoFillModelData(item);
                    _crud.Update(item);
                    // Commit runs for each row inside its try, so the result for a row reflects
                    // its own commit.
                    _unitofWork.Commit(true);
                    list.Add(new SyncResult() { DATA_ID = item.PICK_ID, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    list.Add(new SyncResult() { DATA_ID = item.PICK_ID, IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return list;
        }
        /// <summary>
        /// 取消捡货任务指派
        /// </summary>
        /// <param name="paramDto"></param>
        /// <returns></returns>
        public List<SyncResult> CancelPickTaskAssignment(TaskAssignmentEditDTO paramDto)
        {
            List<SyncResult> list = new List<SyncResult>();
            // Mirrors the save path: rows are matched from the comma-separated PickIds, and ids
            // with no row give no result.
            List<string> pickIds = paramDto.PickIds.Split(',').ToList();
            List<shipping_pick_detail> pickList = _crud.GetByQuery<shipping_pick_detail>(p => pickIds.Contains(p.PICK_ID), true);
            foreach (var item in pickList)
            {
                try
                {
                    // Clearing resets ASSIGN_BY to an empty string rather than null, while
                    // ASSIGN_DATE becomes null.
                    item.ASSIGN_BY = string.Empty;
                    item.ASSIGN_DATE = null;
                    item.IS_ASSIGN = "N";
                    _baseDataEx.AutoFillModelData(item);
                    _crud.Update(item);
                    _unitofWork.Commit(true);
                    list.Add(new SyncResult() { DATA_ID = item.PICK_ID, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    list.Add(new SyncResult() { DATA_ID = item.PICK_ID, IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return list;
        }
        /// <summary>
        /// 备货任务指派
        /// </summary>
        /// <param name="taskAssignmentDto"></param>
        /// <returns></returns>
        public List<SyncResult> SaveStockTaskAssignment(TaskAssignmentEditDTO taskAssignmentDto)
        {
            List<SyncResult> list = new List<SyncResult>();
            // Order ids and line ids are collected separately, so the query can return rows for
            // pairs that were never requested. The per-entry lookup below matches the exact pair.
            List<string> shippingIds = taskAssignmentDto.StockupDetailList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            List<decimal?> lineIds = taskAssignmentDto.StockupDetailList.Select(p => p.LINE_ID).Distinct().ToList();//出入库单明细表行号
            List<shipping_stockup_detail> details = _crud.GetByQuery<shipping_stockup_detail>(p => shippingIds.Contains(p.SHIPPING_ORDER_ID) && lineIds.Contains(p.LINE_ID), true);
            // The loop walks request entries, so a pair with no stockup row gets an "N" result. A
            // duplicated pair updates the same row twice and yields two results.
            foreach (var stockUpDetails in taskAssignmentDto.StockupDetailList)
            {
                var detail = details.FirstOrDefault(f => f.SHIPPING_ORDER_ID == stockUpDetails.SHIPPING_ORDER_ID && f.LINE_ID == stockUpDetails.LINE_ID);
                if (detail == null)
                {
                    // DATA_ID holds only the line id. Equal line numbers from different orders are
                    // told apart only by the message text.
                    list.Add(new SyncResult() { DATA_ID = stockUpDetails.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = $"出库单ID:{stockUpDetails.SHIPPING_ORDER_ID}行号:{stockUpDetails.LINE_ID}未查询到数据" });
                    continue;
                }
                try
                {
                    detail.DESIGNATE_BY = taskAssignmentDto.ASSIGN_BY;
                    detail.DESIGNATE_DATE = taskAssignmentDto.ASSIGN_DATE;
                    detail.IS_DESIGNATE = "Y";
                    _baseDataEx.AutoFillModelData(detail);
                    _crud.Update(detail);
                    // Success is recorded before anything is committed. All updates are committed
                    // together once, after the loop.
                    list.Add(new SyncResult() { DATA_ID = detail.LINE_ID.ToString(), IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    list.Add(new SyncResult() { DATA_ID = detail.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            // This single commit is outside any try, so an exception here leaves the method
            // without returning the collected results.
            _unitofWork.Commit(true);
            return list;
        }
        /// <summary>
        /// 取消备货任务指派
        /// </summary>
        /// <param name="paramDto"></param>
        /// <returns></returns>
        public List<SyncResult> CancelStockTaskAssignment(TaskAssignmentEditDTO paramDto)
        {
            List<SyncResult> list = new List<SyncResult>();
            List<string> shippingIds = paramDto.StockupDetailList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            List<decimal?> lineIds = paramDto.StockupDetailList.Select(p => p.LINE_ID).Distinct().ToList();//出入库单明细表行号
            List<shipping_stockup_detail> details = _crud.GetByQuery<shipping_stockup_detail>(p => shippingIds.Contains(p.SHIPPING_ORDER_ID) && lineIds.Contains(p.LINE_ID), true);
            // Unlike the save path, this walks the loaded rows, so a requested pair with no row
            // gives no result; only rows whose order id and line id pair was requested are
            // cancelled.
            foreach (var item in details.Where(d => paramDto.StockupDetailList.Any(s => s.SHIPPING_ORDER_ID == d.SHIPPING_ORDER_ID && s.LINE_ID == d.LINE_ID)))
            {
                try
                {
                    item.DESIGNATE_BY = string.Empty;
                    item.DESIGNATE_DATE = null;
                    item.IS_DESIGNATE = "N";
                    _baseDataEx.AutoFillModelData(item);
                    _crud.Update(item);
                    // Each row is committed on its own here, unlike the single commit used when
                    // saving.
                    _unitofWork.Commit(true);
                    list.Add(new SyncResult() { DATA_ID = item.LINE_ID.ToString(), IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    list.Add(new SyncResult() { DATA_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return list;
        }
        private List<bom> Boms
        {
            get
            {
                // Loaded once and then reused. Owners and SKUs come from Details at that moment,
                // and only BOM headers with IS_ACTIVE "Y" are kept.
                if (_boms == null)
                {
                    List<string> ownerIds = Details.Select(r => r.OWNER_ID).Distinct().ToList();
                    List<string> skuIds = Details.Select(r => r.SKU_ID).Distinct().ToList();
                    _boms = _crud.GetByQuery<bom>(r => ownerIds.Contains(r.OWNER_ID) && skuIds.Contains(r.SKU_ID) && r.IS_ACTIVE == "Y", true);
                }
                return _boms;
            }
        }
        private List<bom_detail> BomDetails
        {
            get
            {
                // Reading Boms here forces the headers to load first. Component rows for all
                // cached BOMs are kept in SEQ_NO order, and that order carries into each BOM's
                // filtered list.
                if (_bomDetails == null)
                {
                    List<string> ids = Boms.Select(s => s.BOM_ID).ToList();
                    _bomDetails = _crud.GetQueryableByQuery<bom_detail>(r => ids.Contains(r.BOM_ID)).OrderBy(o => o.SEQ_NO).ToList();
                }
                return _bomDetails;
            }
        }
        /// <summary>
        /// 检查装箱清单
        /// </summary>
        /// <param name="data">出库单明细数据</param>
        /// <returns></returns>
        private List<bom_detail> CheckSplitDetail(shipping_order_detail data)
        {
            // Only lines still in OrderStatus.New can be checked. Any other status throws, naming
            // the line.
            if (data.ORDER_STATUS_SC != OrderStatus.New)
            {
                throw new BusinessException(string.Format(C.R("Outbound_000476"), data.LINE_ID));
            }
            // Takes the first active BOM whose SKU and owner both match the line. With no match,
            // the line cannot be split and the method throws.
            var tempBomData = Boms.FirstOrDefault(b => b.SKU_ID == data.SKU_ID && data.OWNER_ID == b.OWNER_ID);
            if (tempBomData == null)
            {
                throw new BusinessException(string.Format(C.R("Outbound_000477"), data.LINE_ID));
            }
            // Where never returns null, so the null-conditional has no effect. An empty component
            // list throws Outbound_000478.
            List<bom_detail> bomDetailList = BomDetails.Where(w => w.BOM_ID == tempBomData.BOM_ID)?.ToList();
            if (!bomDetailList.Any())
            {
                throw new BusinessException(string.Format(C.R("Outbound_000478"), data.LINE_ID));
            }
            // Every component must resolve to a SKU through the owner cache, and to a pack whose
            // EAPack is set. The first failure throws, and no partial list is returned.
            foreach (var tempboMdetail in bomDetailList)
            {
                sku skuModel = _cacheOwnerInfo.GetSku(tempboMdetail.OWNER_ID, tempboMdetail.SKU_ID);
                if (skuModel == null)
                {
                    throw new BusinessException(string.Format(C.R("Outbound_000479"), data.LINE_ID));
                }
                // Init re-targets the shared pack service for each component, so EAPack is read
                // right after Init for that component's PACK_ID.
                _skuPackService.Init(skuModel.PACK_ID);
                if (_skuPackService.EAPack == null)
                {
                    throw new BusinessException(string.Format(C.R("Outbound_000480"), data.LINE_ID));
                }
            }
            // The components come back in SEQ_NO order, as filtered from the cached BomDetails.
            return bomDetailList;
        }
    }
}
