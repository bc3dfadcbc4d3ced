/*
 * Runs stockup for shipping order lines. Candidate orders come from unfinished stockup process
 * rows, optionally narrowed to the caller's ids, then filtered by order stockup status; their
 * detail lines are filtered by warning status. Each detail line gets its own transaction, in which
 * GenerateStockupInfo builds new stockup rows that are credited to that line or spread over the
 * lines merged with it. Inventory and open reservations are cached per SKU and per owner plus SKU
 * across iterations. Every line yields a SyncResult, and after the loop UpdateOrderStatus receives
 * all orders together with those results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;

using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Basic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Order;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.Inv;
using Quantum.FrameWorkCore.Log;
using WmsAutoMapper;
using Quantum.Extensions;
using SCM.WMS7.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.General.Account;

namespace SCM.WMS7.Service.CustomsDeclaration
{ 
    public partial class IxrolixService
    {
        /// <summary>
        /// 订单备货（全部备货）
        /// </summary>
        /// <param name="orderIds"></param>
        public List<SyncResult> OrderStockup(List<string> orderIds)
        {


            // Resolved once and used both for building each line's stockup rows and for the final
            // order status update.
            var outbound = _unity.Resolve<OutboundFunction>();
            var lUser = UserContext.GetLoginUser();
            List<SyncResult> returnResult = new List<SyncResult>();


            //获取订单明细
            List<shipping_process_list> shippingProcessLists = this._repo.GetByQuery<shipping_process_list>(q => q.EXECUTE_OPSTEP_SC == OrderOptionStep.Stockup && (q.EXECUTE_E_DATE == null || q.EXECUTE_E_DATE == DateTime.MinValue)).ToList();
            // A process row counts as unfinished when its end date is null or DateTime.MinValue;
            // both are treated alike.
            var allorderIds = shippingProcessLists.Select(s => s.ORDER_ID).Distinct().ToList();
            // A null or empty orderIds means every pending order; otherwise only ids present in
            // both lists remain, and requested ids with no unfinished stockup row are silently
            // dropped.
            if (orderIds != null && orderIds.Any())
            {
                allorderIds = allorderIds.Where(p => orderIds.Contains(p)).ToList();
            }


            //筛选出需要执行的订单号
            var allOrder = this._repo.GetByQuery<shipping_order>(q => allorderIds.Contains(q.SHIPPING_ORDER_ID) && new[] { ProcessStatus.New, ProcessStatus.Processing }.Contains(q.STOCKUP_STATUS_SC)).ToList();
            // Returning early here skips UpdateOrderStatus entirely.
            if (allOrder.Count == 0)
            {
                LogEx.LogInfo("没有可执行的订单");
                return new List<SyncResult>();
            }
            // Narrowing the ids to orders that passed the status filter keeps the detail query and
            // the summary below limited to those orders.
            allorderIds = allOrder.Select(o => o.SHIPPING_ORDER_ID).Distinct().ToList();
            // WARNING_STATUS is cast to int so it can be compared against the same New and
            // Processing values used for the order header.
            var shippingOrders = this._repo.GetByQuery<shipping_order_detail>(q => allorderIds.Contains(q.SHIPPING_ORDER_ID) && new[] { ProcessStatus.New, ProcessStatus.Processing }.Contains((int)q.WARNING_STATUS)).ToList();
            if (shippingOrders.Count == 0)
            {
                LogEx.LogInfo("没有可执行的订单明细");
                return new List<SyncResult>();
            }

            //按照数量合并订单详情
            var dicShippingOrderDetails = SummaryStockupShippingOrderDetails(this._repo, allorderIds, shippingOrders);
            //库存数量更新
            var dicSkuInv = new Dictionary<string, Dictionary<InvKey, decimal>>();
            // Cache of open reservation rows per owner and SKU.
            var dicAllocDetail = new Dictionary<string, List<shipping_stockup_detail>>();
            foreach (var item in shippingOrders)
            {
                //明细对应的库存信息 
                List<shipping_stockup_detail> shippingStockupDetails;
                // Open reservations are loaded once per owner and SKU and the same list is shared
                // by every later line with that owner and SKU.
                var allocKey = item.OWNER_ID + "|" + item.SKU_ID;
                if (!dicAllocDetail.ContainsKey(allocKey))
                {
                    // Only rows in status 10 or 20 with STOCKUP_QTY still above PICKED_QTY are
                    // loaded.
                    shippingStockupDetails =
                         this._repo.GetByQuery<shipping_stockup_detail>(q => q.OWNER_ID == item.OWNER_ID && q.SKU_ID == item.SKU_ID && new[] { 10, 20 }.Contains(q.STOCKUP_STATUS_SC) && q.STOCKUP_QTY - q.PICKED_QTY > 0).ToList();
                    dicAllocDetail.Add(allocKey, shippingStockupDetails);
                }
                else
                {
                    // The cached list instance is passed to GenerateStockupInfo, so whatever that
                    // call does to it carries over to later lines of the same owner and SKU.
                    shippingStockupDetails = dicAllocDetail[allocKey];
                }

                //返回的日志

                var oplogid = item.SHIPPING_ORDER_ID + "-" + item.LINE_ID;
                //每个商品明细一个事务
                var tran = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {

                    //创建库存
                    if (!dicSkuInv.ContainsKey(item.SKU_ID))
                    {
                        dicSkuInv.Add(item.SKU_ID, new Dictionary<InvKey, decimal>());
                    }
                    var dicInv = dicSkuInv[item.SKU_ID];

                    var dicLogBusinessList = new Dictionary<string, List<string>>();
                    dicLogBusinessList.Add(oplogid, new List<string>());
                    //2、创建备货信息
                    var dropDetails = outbound.GenerateStockupInfo(_unity, _unitofWork, dicLogBusinessList, oplogid, item, lUser.UserID, dicInv, shippingStockupDetails, false, 0);

                    //与订单拆分冲突
                    if (dicShippingOrderDetails != null && dicShippingOrderDetails.Count > 0 && dicShippingOrderDetails.ContainsKey(item))
                    {
                        // LINE_IDs of the lines merged with this item by the summary step.
                        decimal[] lineIds = dicShippingOrderDetails[item].Select(n => n.LINE_ID).ToArray();

                        var shippingOrderDetails =
                                              this._repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && lineIds.Contains(n.LINE_ID)).ToList();

                        // Declared outside the loop so the rows are consumed in order across all
                        // lines of the group.
                        int dropIndex = 0;
                        foreach (var shippingDetail in shippingOrderDetails)
                        {
                            var shippingStockupDetailOrders =
                                                  this._repo.GetByQuery<shipping_stockup_detail>(p => p.SHIPPING_ORDER_ID == shippingDetail.SHIPPING_ORDER_ID && p.ORDER_LINE_ID == shippingDetail.LINE_ID && new[] { 10, 20 }.Contains(p.STOCKUP_STATUS_SC) && p.STOCKUP_QTY - p.PICKED_QTY > 0).ToList();
                            // Remaining need for this line, from its order, allocated, picked and
                            // shipped quantities and its own open reservation remainder; the loop
                            // below runs only while it is positive.
                            decimal waitpick = CommonMethod.GetDecReduce(shippingDetail.ORDER_QTY, shippingDetail.ALLOCATED_QTY, shippingDetail.PICKED_QTY, shippingDetail.SHIPPED_QTY, shippingStockupDetailOrders.Sum(p => p.STOCKUP_QTY - p.PICKED_QTY));

                            decimal addQty = 0;
                            // Example: need 5 and rows of 3 and 4. The first is fully taken
                            // (addQty 3, need 2); the second is split into 2 kept here and a
                            // 2-unit clone appended at index 2, which the next line in the group
                            // can take.
                            for (; waitpick > 0 && dropDetails.Count > dropIndex; dropIndex++)
                            {
                                var aDrop = dropDetails[dropIndex];
                                aDrop.ORDER_LINE_ID = shippingDetail.LINE_ID;
                                if (waitpick >= aDrop.STOCKUP_QTY)
                                {
                                    addQty += aDrop.STOCKUP_QTY.GetValueOrDefault();
                                    waitpick -= aDrop.STOCKUP_QTY.GetValueOrDefault();
                                }
                                else
                                {
                                    addQty += waitpick;
                                    // Mapping into a new instance keeps every other field of the
                                    // split row.
                                    var anewDrop = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(aDrop);
                                    anewDrop.STOCKUP_QTY -= waitpick;
                                    aDrop.STOCKUP_QTY = waitpick;
                                    dropDetails.Add(anewDrop);
                                    // Max runs after the clone is added, but the clone still
                                    // carries aDrop's LINE_ID, so max plus one is unique in the
                                    // list.
                                    anewDrop.LINE_ID = dropDetails.Max(n => n.LINE_ID) + 1;
                                    waitpick = 0;
                                }
                            }
                            shippingDetail.STOCKUP_QTY = CommonMethod.GetDecPlus(shippingDetail.STOCKUP_QTY, addQty);
                            // Status is recomputed even when addQty is 0: Stockup once STOCKUP_QTY
                            // reaches ORDER_QTY, otherwise PartStockup.
                            shippingDetail.STOCKUP_STATUS_SC = (int)(shippingDetail.STOCKUP_QTY >= shippingDetail.ORDER_QTY ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup);
                            if (shippingDetail.LINE_ID == item.LINE_ID)
                            {

                                // Only the line currently being iterated is tagged with this
                                // transaction id.
                                shippingDetail.TRANSACTION_ID = oplogid;
                            }

                            CommonMethod.ConvertNULL(shippingDetail, true);

                            this._repo.Update(shippingDetail);
                            // Once every row is used up, later lines in the group are left
                            // untouched.
                            if (dropIndex == dropDetails.Count)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        //计算备货量并算出备货状态
                        var shippingDetailOrder =
                                              _repo.GetByID<shipping_order_detail>(item.SHIPPING_ORDER_ID, item.LINE_ID);

                        // Unmerged line: every generated row is credited to it.
                        shippingDetailOrder.STOCKUP_QTY = CommonMethod.GetDecPlus(shippingDetailOrder.STOCKUP_QTY, dropDetails.Sum(n => n.STOCKUP_QTY));
                        shippingDetailOrder.STOCKUP_STATUS_SC =
                                            (int)(shippingDetailOrder.STOCKUP_QTY >= shippingDetailOrder.ORDER_QTY ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup);

                        shippingDetailOrder.TRANSACTION_ID = oplogid;

                        CommonMethod.ConvertNULL(shippingDetailOrder, true);

                        _repo.Update(shippingDetailOrder);
                    }

                    // Split clones added during distribution are saved here along with the
                    // original rows.
                    _unitofWork.DataContext.shipping_stockup_detail.AddRange(dropDetails);
                    //提交中间层未提交的数据，此前的操作都可回滚
                    _unitofWork.Commit(true);
                    tran.Commit();
                    returnResult.Add(new SyncResult
                    {
                        WH_ID = item.WH_ID,
                        DATA_ID = item.SHIPPING_ORDER_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "Y",
                        ERROR_MSG = ""
                    });

                }
                catch (Exception ex)
                {
                    //回滚事务，释放当前数据据库上下文
                    try
                    {
                        // Rollback and context reset discard this line's pending changes before
                        // the next line is processed.
                        tran.Rollback();

                        _unitofWork.Reset();
                    }
                    catch (Exception dbcxtex)
                    {
                        // A failure during cleanup is only logged, so the loop continues with the
                        // next line.
                        LogEx.LogDebug(dbcxtex.Message);
                    }
                    //提示需要干预的单生成了日志，需要手工处理
                    returnResult.Add(new SyncResult
                    {
                        WH_ID = item.WH_ID,
                        DATA_ID = item.SHIPPING_ORDER_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        LOG_ID = oplogid,
                        OTHER_INFO = item.SKU_ID,
                        ERROR_MSG = ex.Message.ToString()

                    });
                }
                finally
                {
                    tran.Dispose();
                }

            }

            // Order ids come from all loaded detail lines, including failed ones; the collected
            // results are passed along with them.
            outbound.UpdateOrderStatus(string.Join(",", shippingOrders.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToArray()), OrderOptionStep.Stockup, false, returnResult, this._whModel);
            return returnResult;
        }
    }
}
