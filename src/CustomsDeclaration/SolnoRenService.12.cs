/*
 * Serves external and handheld queries over warehouse data: it turns the stock-up lines designated
 * to the current user into pick-progress rows, lists receipts page by page, returns one receipt
 * line's SKU and lot detail, and marks pending receipt history rows as submitted. The methods read
 * through repositories and the shared repo, filter with LINQ, and map entities to DTOs through
 * AutoMapper. StockupPickDetail derives each row's status with GetStockTaskOrderSc first, then
 * turns that status into a sort key with GetSorting. ReceiptConfirmPost changes rows through
 * repo.Update, and they are only written by the unitofWork.Commit that follows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System.Text.Json;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 外部接口专用
    /// 避免质检冲突，请不要修改方法
    /// </summary>
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// LW9/WQC发货拣货明细查询(V330C)
        /// </summary>
        /// <param name="shippingOrderIds">发货单号（必填，批量）</param>
        /// <param name="loc">库位（非必填项）</param>
        /// <param name="skuId">商品ID（非必填项）</param>
        /// <param name="procudeDate">生产日期（非必填项）</param>
        /// <returns></returns>
        public List<PickDetailDTO> StockupPickDetail(List<string> shippingOrderIds, string loc, string skuId, DateTime? procudeDate)
        {
            // Repositories are resolved from the container on each call, while the shipping_order
            // read below goes through the shared repo instead.
            var shippingPickedDetailRepo = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            var shippingTransportRepo = unity.Resolve<CrudRepository<shipping_transport>>();
            var customerRepo = unity.Resolve<CrudRepository<customer>>();
            var skuRepo = unity.Resolve<CrudRepository<sku>>();
            var shipStockupRepo = unity.Resolve<CrudRepository<shipping_stockup_detail>>();
            // An empty id list is rejected before any query runs. A null list fails earlier, at
            // Count().
            if (shippingOrderIds.Count() == 0)
                throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000306"))));
            // All active SKUs are loaded once, so the loop below can look up names in memory
            // without one query per row.
            var skuList = skuRepo.GetQueryableByQuery(m => m.IS_ACTIVE == "Y").ToList();
            var pickDetailList = new List<PickDetailDTO>();
            // Only stock-up lines with IS_DESIGNATE "Y" that were designated by the logged-in user
            // are kept. The optional filters after this narrow the list in memory.
            var shipStockupData = shipStockupRepo
                .GetQueryableByQuery(w => shippingOrderIds.Contains(w.SHIPPING_ORDER_ID) && w.DESIGNATE_BY == LoginUser.UserID && w.IS_DESIGNATE == "Y")
                .ToList();
            if (!string.IsNullOrWhiteSpace(loc))
                shipStockupData = shipStockupData.Where(w => w.LOC == loc).ToList();
            if (!string.IsNullOrWhiteSpace(skuId))
                shipStockupData = shipStockupData.Where(w => w.SKU_ID == skuId).ToList();
            // A null date means no date filter. A given date must equal PRODUCE_DATE exactly, time
            // part included.
            if (procudeDate.HasValue)
                shipStockupData = shipStockupData.Where(w => w.PRODUCE_DATE == procudeDate).ToList();
            var cusList = shipStockupData.Select(o => o.CUSTOMER_ID).Distinct().ToList();
            var customerList = customerRepo.GetQueryableByQuery(o => cusList.Contains(o.CUSTOMER_ID) && o.IS_ACTIVE == "Y").ToList();
            var shipPickedData = shippingPickedDetailRepo.GetQueryableByQuery(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID), false).ToList();
            var shippingOrderData = repo.GetQueryableByQuery<shipping_order>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID), false).ToList();
            //拿到发货单号集合相同的货主，如果相同继续
            if (shippingOrderData.Select(n => n.OWNER_ID).Distinct().Count() != 1)
                return pickDetailList;
            var shipOrderSingleData = SCM.WMS7.DTO.AutoMapper.Map<List<shipping_order>, List<ShippingOrderQueryDTO>>(shippingOrderData);
            //拣货明细大于0
            if (shipStockupData.Any())
            {
                //按发货单、生产日期、库位、商品id分组
                var shippingIdTottleKey = shipStockupData
                    .GroupBy(o => new { o.SHIPPING_ORDER_ID, o.PRODUCE_DATE, o.LOC, o.SKU_ID })
                    .ToDictionary(g => g.Key, g => g);
                if (shipStockupData.Any())
                {
                    foreach (var item in shippingIdTottleKey)
                    {
                        // Each order id in the stock-up lines must have a shipping_order row, or
                        // First throws.
                        var shippingOrder = shipOrderSingleData.First(n => n.SHIPPING_ORDER_ID == item.Key.SHIPPING_ORDER_ID);
                        var cusId = shipStockupData.FirstOrDefault(o => o.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID)?.CUSTOMER_ID;
                        PickDetailDTO obj = new PickDetailDTO();
                        obj.SHIPPING_ORDER_ID = shippingOrder.SHIPPING_ORDER_ID;
                        obj.EXTERNAL_ORDER_ID = shippingOrder.EXTERNAL_ORDER_ID;
                        obj.STOCK_PICK_QTY = item.Value.Sum(n => n.STOCKUP_QTY);
                        // PICKED_DATE carries the group's production date, not a pick time.
                        obj.PICKED_DATE = item.Key.PRODUCE_DATE;
                        obj.ACTUAL_PICK_QTY = item.Value.Sum(n => n.PICKED_QTY);
                        obj.LOC = item.Key.LOC;
                        obj.SKU_ID = item.Key.SKU_ID;
                        // The SKU name stays null when no active SKU matches.
                        obj.SKU_NAME = skuList.FirstOrDefault(o => o.SKU_ID == item.Key.SKU_ID)?.SKU_NAME;
                        // The status has to be set before the next line, because GetSorting reads
                        // it to choose the sort key.
                        obj.ORDER_STATUS_SC = GetStockTaskOrderSc(obj.STOCK_PICK_QTY, obj.ACTUAL_PICK_QTY);
                        obj.SORTING = GetSorting(obj.ORDER_STATUS_SC);
                        pickDetailList.Add(obj);
                    }
                }
            }
            // OrderBy is stable, so rows with the same sort key keep their relative order.
            if (pickDetailList.Any())
                pickDetailList = pickDetailList.OrderBy(o => o.SORTING).ToList();
            return pickDetailList;
        }

        /// <summary>
        /// Partly picked rows sort first (1) and open rows next (2). Every other status, including
        /// "拣货完成" and "异常", sorts last (3).
        /// </summary>
        private int GetSorting(string orderStatusSc)
        {
            switch (orderStatusSc)
            {
                case "开放":
                    return 2;
                case "部分拣货":
                    return 1;
                default:
                    return 3;
            }
        }

        /// <summary>
        /// Equal quantities give "拣货完成", as 5 and 5 do. A pick of zero gives "开放", as 5 and 0 do. A
        /// nonzero pick below the stock-up gives "部分拣货", as 5 and 3 do. A pick above it, such as 5
        /// and 6, falls through to "异常".
        /// </summary>
        private string GetStockTaskOrderSc(decimal? stockupQty, decimal? actualyPickQyt)
        {
            //相同显示已完成
            if (stockupQty == actualyPickQyt)
                return "拣货完成";
            //拣货明细的实际数量为0的情况下
            if (actualyPickQyt == 0)
                return "开放";
            //已分配数量>实际拣货数量
            if (actualyPickQyt < stockupQty && actualyPickQyt != 0)
                return "部分拣货";
            return "异常";
        }
        /// <summary>
        /// DEP收货(PDA)
        /// </summary>
        public List<ReceiptQueryDTO> GetReceiptQueryDTOList(string receiptId, string externalReceiptId, string receiptType, List<string> skuIds, int minReceiptStatus, PageInfo pageInfo)
        {
            //单据关闭，已取消的单据不查询出来
            int[] notStatus = { ReceiptStatus.Received, CommonStatus.Closed, CommonStatus.Cancelled };
            // The query keeps receipts whose status is at least minReceiptStatus and is none of
            // the three excluded values. It stays an IQueryable, so each filter below is added to
            // the same database query.
            var query = repo.GetQueryableByQuery<receipt>(x => x.RECEIPT_STATUS_SC >= minReceiptStatus && !notStatus.Contains(x.RECEIPT_STATUS_SC), false);
            if (!String.IsNullOrWhiteSpace(receiptId))
            {
                query = query.Where(x => x.RECEIPT_ID == receiptId);
            }
            if (!String.IsNullOrWhiteSpace(externalReceiptId))
            {
                query = query.Where(x => x.EXTERNAL_RECEIPT_ID == externalReceiptId);
            }
            if (!String.IsNullOrWhiteSpace(receiptType))
            {
                query = query.Where(x => x.RECEIPT_TYPE_SC == receiptType);
            }
            if (skuIds != null && skuIds.Count > 0)
            {
                //商品ID查询
                query = query.Where(x => x.receipt_detail.Any(y => skuIds.Contains(y.SKU_ID)));
            }
            // conditions is an inherited filter expression that is added on top of the parameter
            // filters when it is set.
            if (conditions != null)
            {
                query = query.Where(conditions);
            }
            // A missing pageInfo falls back to page 1. The page size is left to PageInfo's own
            // default.
            if (pageInfo == null)
            {
                pageInfo = new PageInfo { CurrentPage = 1 };
            }
            // Sorting by CREATED_DATE before paging gives the pages a defined order.
            var receiptDataList = CommonMethod.Pagation(query.OrderBy(x => x.CREATED_DATE), pageInfo);
            var receiptIds = receiptDataList.Select(s => s.RECEIPT_ID).Distinct().ToList();
            var receiptDTOList = new List<ReceiptQueryDTO>();
            //换成自动映射
            receiptDTOList = SCM.WMS7.DTO.AutoMapper.Map<List<receipt>, List<ReceiptQueryDTO>>(receiptDataList);
            // receipt_process rows are read in one query, and only for the receipts on this page.
            var receiptProcess = repo.GetByQuery<receipt_process>(q => receiptIds.Contains(q.RECEIPT_ID), true);
            // Every receipt on the page needs a receipt_process row, or First throws. When several
            // rows exist, the first one supplies IS_RECEIPT_ARRIVAL.
            receiptDTOList.ForEach(f => f.IS_RECEIPT_ARRIVAL = receiptProcess.First(f1 => f1.RECEIPT_ID == f.RECEIPT_ID).IS_RECEIPT_ARRIVAL);
            return receiptDTOList;
        }
        #region api专用 没有头尾
        /// <summary>
        /// DEP产品查询
        /// </summary>
        public Object GetReceiptDetailQueryDTO(string skuId, string receiptId)
        {
            // All lines of the receipt for this SKU that are not closed are read, and their
            // quantities are summed into one response below.
            var details = repo.GetQueryableByQuery<receipt_detail>(x => x.SKU_ID == skuId && x.RECEIPT_ID == receiptId && x.RECEIPT_STATUS_SC != CommonStatus.Closed, false).ToList();
            if (details.Count == 0)
            {
                // No matching line returns an empty object instead of null.
                return new { };
            }
            else
            {
                var detail = details.First();
                // The SKU owner is used when it is set, otherwise the receipt owner. This choice
                // decides which owner's SKU view row is read.
                string ownerId = string.IsNullOrEmpty(detail.SKU_OWNER_ID) ? detail.OWNER_ID : detail.SKU_OWNER_ID;
                v_sku_list skuInfo = repo.Get<v_sku_list>(x => x.OWNER_ID == ownerId && x.SKU_ID == skuId, false);
                var lineIds = details.Select(n => n.LINE_ID).ToList();
                var lotQuries = repo.GetByQuery<receipt_detail_lot>(x => lineIds.Contains(x.LINE_ID) && x.RECEIPT_ID == receiptId);
                //接口提交记录EDI同步数量总和
                var ediSyncQty = repo.GetQueryableByQuery<receipt_detail_history>(x => x.RECEIPT_ID == receiptId && lineIds.Contains(x.RECEIPT_LINE_ID) && x.IS_EDI_SYNC_FLG == "N")
                    .Sum(n => n.RECEIVED_QTY);

                if (skuInfo != null)
                {
                    // A serial-controlled SKU needs a SERIAL_CONTROL on its owner and a
                    // SERIAL_RULE_ID on the SKU, or the call fails with a business error. A
                    // missing owner row counts as missing control.
                    if (skuInfo.IS_SERIAL == "Y")
                    {
                        var ownerInfoSerial = repo.GetQueryableByQuery<owner>(x => x.OWNER_ID == skuInfo.OWNER_ID).FirstOrDefault();
                        if (String.IsNullOrWhiteSpace(ownerInfoSerial?.SERIAL_CONTROL))
                        {
                            throw new BusinessException(String.Format(C.R("CustomsDeclaration_000308"), ownerInfoSerial?.OWNER_ID));
                        }
                        if (String.IsNullOrWhiteSpace(skuInfo.SERIAL_RULE_ID))
                        {
                            throw new BusinessException(C.R("CustomsDeclaration_000309"));
                        }
                    }
                }
                var data = details.First();
                var lotQueryList = WmsAutoMapper.Mapper.Map<List<receipt_detail_lot>, List<ReceiptDetailLotResponseDTO>>(lotQuries);
                if (lotQueryList.Any())
                {
                    // Each lot DTO takes the receipt status of the detail line with the same
                    // receipt and line id, as a string. It stays null when no line matches.
                    lotQueryList.ForEach(data =>
                    {
                        data.RECEIPT_STATUS_SC = details
                                   .Where(x => x.RECEIPT_ID == data.RECEIPT_ID && x.LINE_ID == data.LINE_ID)
                                   .FirstOrDefault()?.RECEIPT_STATUS_SC.ToString();
                    });
                }
                // Header fields come from the first line and quantities are summed over all lines.
                // The SKU attributes are null when no SKU view row was found.
                return new
                {
                    RECEIPT_ID = data.RECEIPT_ID,
                    LINE_ID = data.LINE_ID,
                    EXPECTED_QTY = details.Sum(n => n.EXPECTED_QTY),
                    RECEIVED_QTY = details.Sum(n => n.RECEIVED_QTY),
                    EA_UOM_ID = data.EA_UOM_ID,
                    UOM_ID = data.UOM_ID,
                    LOT_DETAILS = lotQueryList,
                    PACK_ID = data.PACK_ID,
                    PACK_QTY = data.PACK_QTY,
                    OWNER_ID = data.OWNER_ID,
                    SKU_ID = data.SKU_ID,
                    GROSS_WGT = skuInfo?.GROSS_WGT,
                    IS_SERIAL = skuInfo?.IS_SERIAL,
                    SERIAL_RULE_ID = skuInfo?.SERIAL_RULE_ID,
                    IS_WEIGHTED = skuInfo?.IS_WEIGHTED,
                    IS_SHELF_LIFE = skuInfo?.IS_SHELF_LIFE,
                    SHELF_LIFE_DAYS = skuInfo?.SHELF_LIFE_DAYS,
                    ZONE_ID = skuInfo?.ZONE_ID,
                    EDI_SYNC_QTY = ediSyncQty,
                };
            }
        }
        /// <summary>
        /// DEP提交入库确认
        /// </summary>
        public void ReceiptConfirmPost(string receiptId)
        {
            // Only history rows still flagged "N" are read, so calling this again does not pick up
            // rows that were already submitted.
            var details = repo.GetQueryableByQuery<receipt_detail_history>(x => x.RECEIPT_ID == receiptId && x.IS_EDI_SYNC_FLG == "N").ToList();
            if (details.Count == 0)
            {
                // When nothing is pending, the call raises a business error instead of doing
                // nothing.
                throw new BusinessException(C.R("CustomsDeclaration_000310"));
            }
            details.ForEach(item =>
            {
                //要提交给产线的接口，会循环提交所有符合条件的记录，提交完改成T
                item.IS_EDI_SYNC_FLG = "T";
                repo.Update(item);
            });
            // The flag changes made in the loop are only written by this single commit.
            unitofWork.Commit();
        }
        #endregion
    }
}
