/*
 * Loads receipt and shipping rows in pages of 1000, and runs a one-click flow over a list of
 * receipt IDs. For each receipt it receives every detail line, flags the receipt's udf row, then
 * allocates, picks and ships the Shipped-status shipping order whose SO_UDF20 holds that receipt
 * ID, all inside one database transaction per receipt. The three shipping processors are resolved
 * once and reused for every receipt; their per-order state is reset before each order. Each
 * receipt yields a SyncResult of Y or N, and a failure rolls back only that receipt's transaction
 * before the loop moves on.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.Contract.WMS7.Wcf;
using SCM.WMS7.CustomsDeclarationService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 跨境物流业务
    /// </summary>
    public partial class EvtatroService : BaseService, IEvtatroService
    {
        #region 一键出入库


        /// <summary>
        /// 获取入库单数据
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        private List<v_receipt_list> GetVReceiptDatas(SearchParameters search)
        {
            // Reads page after page into one list, starting at page 1 with 1000 rows per page. It
            // stops on an empty page or on a short page: 2500 rows come back as 1000, 1000 and
            // 500, and the 500 ends the loop. For exactly 2000 rows a third call returns nothing
            // and ends it. The paging fields of the caller's search object are overwritten and
            // left on the last page read.
            List<v_receipt_list> result = new List<v_receipt_list>();
            search.PageInfo.CurrentPage = 1;
            search.PageInfo.PageSize = 1000;
            // Sorting by the key keeps the row order stable from one page request to the next, so
            // rows are neither skipped nor repeated across pages.
            search.PageInfo.SortField = "RECEIPT_ID ASC";
            while (true)
            {
                var recData = repo.GetByPage<v_receipt_list>(search, "", false).ToList();
                if (!recData.Any())
                {
                    break;
                }
                result.AddRange(recData);
                if (recData.Count < 1000)
                {
                    break;
                }
                search.PageInfo.CurrentPage++;
            }
            return result;

        }

        /// <summary>
        /// 获取入库单数据
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        private List<receipt> GetReceiptDatas(SearchParameters search)
        {
            // Uses the same page-until-short loop as the list view reader, but returns receipt
            // entities.
            List<receipt> result = new List<receipt>();
            search.PageInfo.CurrentPage = 1;
            search.PageInfo.PageSize = 1000;
            search.PageInfo.SortField = "RECEIPT_ID ASC";
            while (true)
            {
                var recData = repo.GetByPage<receipt>(search, "", false).ToList();
                if (!recData.Any())
                {
                    break;
                }
                result.AddRange(recData);
                if (recData.Count < 1000)
                {
                    break;
                }
                search.PageInfo.CurrentPage++;
            }
            return result;

        }

        /// <summary>
        /// 获取入库单扩展数据
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        private List<receipt_udf> GetReceiptUdfDatas(SearchParameters search)
        {
            // Reads udf rows with the same 1000-row paging and key sort as the receipt readers.
            List<receipt_udf> result = new List<receipt_udf>();
            search.PageInfo.CurrentPage = 1;
            search.PageInfo.PageSize = 1000;
            search.PageInfo.SortField = "RECEIPT_ID ASC";
            while (true)
            {
                var recData = repo.GetByPage<receipt_udf>(search, "", false).ToList();
                if (!recData.Any())
                {
                    break;
                }
                result.AddRange(recData);
                if (recData.Count < 1000)
                {
                    break;
                }
                search.PageInfo.CurrentPage++;
            }
            return result;

        }

        /// <summary>
        /// 获取入库单明细数据
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        private List<receipt_detail> GetReceiptDetailDatas(SearchParameters search)
        {
            List<receipt_detail> result = new List<receipt_detail>();
            search.PageInfo.CurrentPage = 1;
            search.PageInfo.PageSize = 1000;
            // Sorting by receipt and then line keeps the detail rows of one receipt together and
            // in line order across page boundaries.
            search.PageInfo.SortField = "RECEIPT_ID ASC,LINE_ID ASC";
            while (true)
            {
                var recData = repo.GetByPage<receipt_detail>(search, "", false).ToList();
                if (!recData.Any())
                {
                    break;
                }
                result.AddRange(recData);
                if (recData.Count < 1000)
                {
                    break;
                }
                search.PageInfo.CurrentPage++;
            }
            return result;
        }

        /// <summary>
        /// 获取入库批次数据
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        private List<receipt_detail_lot> GetReceiptDetailLotDatas(SearchParameters search)
        {
            List<receipt_detail_lot> result = new List<receipt_detail_lot>();
            search.PageInfo.CurrentPage = 1;
            search.PageInfo.PageSize = 1000;
            // Lot rows are paged with the same receipt-then-line sort as the detail rows, so both
            // lists come back in matching order.
            search.PageInfo.SortField = "RECEIPT_ID ASC,LINE_ID ASC";
            while (true)
            {
                var recData = repo.GetByPage<receipt_detail_lot>(search, "", false).ToList();
                if (!recData.Any())
                {
                    break;
                }
                result.AddRange(recData);
                if (recData.Count < 1000)
                {
                    break;
                }
                search.PageInfo.CurrentPage++;
            }
            return result;
        }

        /// <summary>
        /// 获取出库单数据
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        private List<v_shipping_list> GetVShippingDatas(SearchParameters search)
        {
            // Reads the shipping list view with 1000-row pages sorted by shipping order ID,
            // stopping on an empty or short page.
            List<v_shipping_list> result = new List<v_shipping_list>();
            search.PageInfo.CurrentPage = 1;
            search.PageInfo.PageSize = 1000;
            search.PageInfo.SortField = "SHIPPING_ORDER_ID ASC";
            while (true)
            {
                var recData = repo.GetByPage<v_shipping_list>(search, "", false).ToList();
                if (!recData.Any())
                {
                    break;
                }
                result.AddRange(recData);
                if (recData.Count < 1000)
                {
                    break;
                }
                search.PageInfo.CurrentPage++;
            }
            return result;

        }


        /// <summary>
        /// 获取出库单数据
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        private List<shipping_order> GetShippingDatas(SearchParameters search)
        {
            // Reads shipping order entities with the same paging loop as the view reader above.
            List<shipping_order> result = new List<shipping_order>();
            search.PageInfo.CurrentPage = 1;
            search.PageInfo.PageSize = 1000;
            search.PageInfo.SortField = "SHIPPING_ORDER_ID ASC";
            while (true)
            {
                var recData = repo.GetByPage<shipping_order>(search, "", false).ToList();
                if (!recData.Any())
                {
                    break;
                }
                result.AddRange(recData);
                if (recData.Count < 1000)
                {
                    break;
                }
                search.PageInfo.CurrentPage++;
            }
            return result;

        }

        /// <summary>
        /// 获取出库单扩展数据
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        private List<shipping_udf> GetShippingUdfDatas(SearchParameters search)
        {
            // Reads shipping udf rows with the same paging loop, keyed on the shipping order ID.
            List<shipping_udf> result = new List<shipping_udf>();
            search.PageInfo.CurrentPage = 1;
            search.PageInfo.PageSize = 1000;
            search.PageInfo.SortField = "SHIPPING_ORDER_ID ASC";
            while (true)
            {
                var recData = repo.GetByPage<shipping_udf>(search, "", false).ToList();
                if (!recData.Any())
                {
                    break;
                }
                result.AddRange(recData);
                if (recData.Count < 1000)
                {
                    break;
                }
                search.PageInfo.CurrentPage++;
            }
            return result;

        }

        /// <summary>
        /// 获取出库单明细数据
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        private List<shipping_order_detail> GetShippingDetailDatas(SearchParameters search)
        {
            List<shipping_order_detail> result = new List<shipping_order_detail>();
            search.PageInfo.CurrentPage = 1;
            search.PageInfo.PageSize = 1000;
            // Sorting by order and then line keeps each order's detail lines together and in line
            // order across pages.
            search.PageInfo.SortField = "SHIPPING_ORDER_ID ASC,LINE_ID ASC";
            while (true)
            {
                var recData = repo.GetByPage<shipping_order_detail>(search, "", false).ToList();
                if (!recData.Any())
                {
                    break;
                }
                result.AddRange(recData);
                if (recData.Count < 1000)
                {
                    break;
                }
                search.PageInfo.CurrentPage++;
            }
            return result;
        }

        /// <summary>
        /// 一键入库出库处理
        /// </summary>
        /// <param name="receiptIds"></param>
        public List<SyncResult> OneClickReceiptShippingExec(List<string> receiptIds)
        {
            List<SyncResult> results = new List<SyncResult>();

            // This view lookup only checks that at least one requested ID exists; with none, the
            // method throws before any processor is resolved or any transaction is opened.
            var recipts = this.repo.GetByIDs<v_receipt_list>(n => n.RECEIPT_ID, receiptIds, false);
            if (!recipts.Any())
            {
                throw new BusinessException("没有需要执行一键入库出库的数据");
            }
            // All related rows are fetched once up front and then filtered in memory per receipt,
            // so the loop below does no per-receipt reads of these tables.
            var receipts = this.repo.GetByIDs<receipt>(n => n.RECEIPT_ID, receiptIds, false);
            var receiptdetails = this.repo.GetByIDs<receipt_detail>(n => n.RECEIPT_ID, receiptIds, false);
            var receiptAttrs = this.repo.GetByIDs<receipt_detail_lot>(n => n.RECEIPT_ID, receiptIds, false);
            var udfs = this.repo.GetByIDs<receipt_udf>(n => n.RECEIPT_ID, receiptIds, false);
            // A shipping order belongs to a receipt when its SO_UDF20 equals the receipt ID, and
            // only orders whose status is Shipped are taken.
            var shippingorders = this.repo.GetByQuery<v_shipping_list>(n => receiptIds.Contains(n.SO_UDF20) && n.ORDER_STATUS_SC == OrderStatus.Shipped, true, false);
            // The IDs of the matched orders drive the entity and detail reads, so only details of
            // those orders are loaded.
            var shippingids = shippingorders.Select(s => s.SHIPPING_ORDER_ID).ToList();
            var shippings = this.repo.GetByIDs<shipping_order>(n => n.SHIPPING_ORDER_ID, shippingids, false);
            var shippingsdetails = this.repo.GetByIDs<shipping_order_detail>(n => n.SHIPPING_ORDER_ID, shippingids, false);
            #region 入库逻辑 

            // The processors are resolved once and shared by every receipt in the loop, which is
            // why ResetDetailInfo is called before each order.
            AllocationProcessor allocationProcessor = this.unity.Resolve<AllocationProcessor>();
            PickProcessor pickProcessor = this.unity.Resolve<PickProcessor>();
            ShippingProcessor shippingProcessor = this.unity.Resolve<ShippingProcessor>();
            // The same options object is passed to all three processors for every detail line.
            var shippingoptions = new ShippingOrderOptions
            {
                IsNotReloadDetail = false
            };
            // Iterates the receipt entities, not the view rows. Each receipt gets its own
            // transaction, so a failure in one does not undo the receipts already committed.
            foreach (var item in receipts)
            {

                using (var transaction = unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {

                        // Receiving runs first, on this receipt's details and lot rows only. A
                        // line with no lot row of the same LINE_ID makes First throw, which marks
                        // this receipt N.
                        DetailReceiving(receiptdetails.Where(w => w.RECEIPT_ID == item.RECEIPT_ID).ToList(), receiptAttrs.Where(w => w.RECEIPT_ID == item.RECEIPT_ID).ToList());

                        var udfModel = udfs.FirstOrDefault(f => f.RECEIPT_ID == item.RECEIPT_ID);
                        // A receipt with no udf row is not flagged, and processing goes on.
                        if (udfModel != null)
                        {
                            udfModel.R_UDF20 = "Y";
                            this.repo.Update(udfModel);
                            // The save happens while the transaction opened above is still open;
                            // the transaction itself is committed only at the end of the try
                            // block.
                            this.unitofWork.Commit(true);
                        }

                        var shippingOrderData = shippingorders.FirstOrDefault(f => f.SO_UDF20 == item.RECEIPT_ID);
                        // A receipt with no matching Shipped order fails here, so its receiving
                        // work is rolled back together with it.
                        if (shippingOrderData == null)
                        {
                            throw new BusinessException("为查询到对应的出库单信息");
                        }
                        // First throws if the view row has no matching shipping_order entity; that
                        // exception is caught below like any other.
                        var orderitem = shippings.First(f => f.SHIPPING_ORDER_ID == shippingOrderData.SHIPPING_ORDER_ID);

                        // These totals are summed over all detail lines of the order and then used
                        // once, after the loop, to update the order header.
                        decimal totalAllocationQty = 0;
                        decimal totalPickQty = 0;
                        decimal totalShippingQty = 0;

                        // The shared processors are cleared before each order so that detail data
                        // from the previous receipt does not leak into this one.
                        allocationProcessor.ResetDetailInfo();
                        pickProcessor.ResetDetailInfo();
                        shippingProcessor.ResetDetailInfo();
                        List<shipping_pick_detail> pickdetails = new List<shipping_pick_detail>();
                        List<shipping_detail_history> allHistories = new List<Model.Models.shipping_detail_history>();
                        // Each detail line is chained through allocation, then picking, then
                        // shipping: the allocation's Detail and PickDetails feed the pick step,
                        // and the pick step's PickDetails feed the ship step.
                        foreach (var item1 in shippingsdetails.Where(w => w.SHIPPING_ORDER_ID == orderitem.SHIPPING_ORDER_ID))
                        {
                            allocationProcessor.SetProcessData(item1, null);
                            // If SetProcessData could not load the line, the Detail is null and
                            // the whole receipt fails.
                            if (allocationProcessor.Detail == null)
                            {
                                throw new BusinessException(C.R("数据不存在或已删除"));
                            }
                            allocationProcessor.SetOptions(shippingoptions);
                            allocationProcessor.Exceute();

                            // Allocated quantity is added from this line's pick details; a null
                            // quantity counts as zero.
                            totalAllocationQty += allocationProcessor.PickDetails.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault();

                            #region 拣货


                            pickProcessor.IgnoreStatus();
                            pickProcessor.SetProcessData(allocationProcessor.Detail, null);
                            pickProcessor.SetOptions(shippingoptions);
                            // Picking is driven by the pick details that the allocation just
                            // produced, not by a fresh allocation.
                            pickProcessor.ManualExceute(allocationProcessor.PickDetails, false);

                            // Pick details from every line are collected here and added to the
                            // context in a single AddRange after the loop.
                            pickdetails.AddRange(pickProcessor.PickDetails);


                            var currentPickedQty = pickProcessor.PickDetails.Sum(s => s.PICKED_QTY).GetValueOrDefault();
                            totalPickQty += currentPickedQty;
                            #endregion
                            shippingProcessor.IgnoreStatus();
                            shippingProcessor.SetOptions(shippingoptions);
                            shippingProcessor.SetProcessData(allocationProcessor.Detail, null);
                            shippingProcessor.SetPara(null);
                            // Shipping uses this line's picked rows, so what is shipped follows
                            // what was picked for the line.
                            shippingProcessor.Exceute(pickProcessor.PickDetails);

                            totalShippingQty += shippingProcessor.Histoies.Sum(s => s.SHIPPED_QTY).GetValueOrDefault();
                            // Histories are kept across lines, and the shipped totals come from
                            // the same history rows.
                            allHistories.AddRange(shippingProcessor.Histoies);
                            shippingProcessor.SaveWholeOrder(false);
                        }




                        // The allocation header update runs even when the total is zero, while the
                        // pick and ship header updates below run only for positive totals.
                        allocationProcessor.UpdateOrderInfo(totalAllocationQty);

                        // The processors return their header updates as raw SQL. That SQL is run
                        // through the same context while this receipt's transaction is open.
                        if (!string.IsNullOrEmpty(allocationProcessor.ExecSqlStr))
                        {
                            unitofWork.DataContext.Database.ExecuteSqlRaw(allocationProcessor.ExecSqlStr);

                        }

                        if (totalPickQty > 0)
                        {
                            pickProcessor.UpdateOrderInfo(totalPickQty);
                            if (!string.IsNullOrEmpty(pickProcessor.ExecSqlStr))
                            {
                                unitofWork.DataContext.Database.ExecuteSqlRaw(pickProcessor.ExecSqlStr);

                            }
                        }


                        // Pick rows are added only when at least one line produced one, which
                        // avoids an empty AddRange.
                        if (pickdetails.Any())
                        {
                            unitofWork.DataContext.shipping_pick_detail.AddRange(pickdetails);
                        }
                        if (totalShippingQty > 0)
                        {
                            // Shipped quantity is written to the header only when something was
                            // actually shipped.
                            shippingProcessor.UpdateOrderInfo(totalShippingQty, false);
                            if (!string.IsNullOrEmpty(shippingProcessor.ExecSqlStr))
                            {
                                unitofWork.DataContext.Database.ExecuteSqlRaw(shippingProcessor.ExecSqlStr);

                            }
                        }
                        // The first save persists the pick details and header changes. Shipping
                        // operations are added after it and the status is updated before the
                        // second save, and only then is the database transaction committed.
                        this.unitofWork.Commit(true);
                        if (shippingProcessor.ShppingOperations != null && shippingProcessor.ShppingOperations.Any())
                        {
                            unitofWork.DataContext.shipping_operation.AddRange(shippingProcessor.ShppingOperations);
                        }
                        shippingProcessor.UpdateOrderStatus();
                        unitofWork.Commit(true);
                        transaction.Commit();

                        // The Y result is recorded after the commit, and the message is sent after
                        // that.
                        results.Add(new SyncResult { IS_OK = "Y", DATA_ID = item.RECEIPT_ID });
                        shippingProcessor.SendMessageToOMS();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // The unit of work is reset before the rollback so that entities left
                            // over from the failed receipt are not carried into the next receipt's
                            // saves.
                            unitofWork.Reset();
                            transaction.Rollback();
                        }
                        catch (Exception ext)
                        {
                            // A failure during cleanup is only logged at debug level, so the
                            // original error is still logged and recorded below.
                            LogEx.LogDebug(ext.Message);
                        }
                        LogEx.LogError(ex);
                        // The exception message becomes the receipt's error text, and the loop
                        // goes on with the next receipt.
                        results.Add(new SyncResult { IS_OK = "N", DATA_ID = item.RECEIPT_ID, ERROR_MSG = ex.Message });
                    }

                }
            }
            #endregion

            return results;
        }


        /// <summary>
        /// Sets receiving parameters once with a manual receiving label, then runs each detail line
        /// through the receiving processor with one history entry built from its lot row. The
        /// receipt header is updated once, after all lines are done. Every line needs a lot row
        /// with the same LINE_ID in lotDetails, or First throws.
        /// </summary>
        private void DetailReceiving(List<receipt_detail> details, List<receipt_detail_lot> lotDetails)
        {
            _receivingProcessor.SetPara(false, new ReceivingParameter
            {
                ConvertPackQuantity = false
            }, "手工收货", null);

            foreach (var detailitem in details)
            {
                _receivingProcessor.SetProcessData(detailitem, null, null, false,false);
                _receivingProcessor.Exceute(GenerateRecevingByDetails(detailitem, lotDetails.First(f => f.LINE_ID == detailitem.LINE_ID)));
            }
            _receivingProcessor.UpdateReceipt(null);
        }

        /// <summary>
        /// Builds the single receiving history for one line from its detail and lot row, and wraps
        /// it in a list because the processor's Exceute takes a list.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GenerateRecevingByDetails(receipt_detail detail, receipt_detail_lot lotData)
        {
            List<ReceiptDetailHistoryEditDTO> receipts = new List<ReceiptDetailHistoryEditDTO>();
            var receipt = _inboundfunction.GenerateReceiptDetailHistory(detail, lotData);
            receipts.Add(receipt);
            return receipts;
        }

        #endregion
    }
}
