/*
 * Rolls back the stock-up (picking) lines of shipping orders that are still in status New, either
 * for whole orders or for chosen lines of one order. Each entry point resolves its repositories
 * from a work context, checks each order with OutboundFunction.CheckShippingOrderStatus and
 * CheckWaveStockup, and loads the matching New stock-up details. It groups those details per SKU
 * and hands each group to SaveCancelStockup through MultiTaskFactory. Every outcome is collected
 * as a SyncResult, where IS_OK "N" marks a failure, and that list is passed to UpdateOrderStatus
 * so the order status follows the rollback. Errors inside the try blocks become result entries
 * instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.QueryFactory;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.RoleManage.DTO;
using MySqlConnector;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService
    {
        /// <summary>
        /// 取消拣货内容
        /// </summary>
        /// <param name="shippingorderids"></param>
        public List<SyncResult> CancelStockup(string shippingorderids, WHConfigQueryDTO wh = null, IWmsWorkContext _unity = null)
        {
            // A context passed in by the caller is reused; otherwise one is built from the
            // warehouse config, which GetUnityContainer may fill in through the ref argument.
            IWmsWorkContext unity = null; if (_unity == null) { unity = UnityTool.GetUnityContainer(ref wh); } else { unity = _unity; }
            // Empty segments are dropped, so input like "A,,B" yields two IDs; IDs with no
            // matching order row get no result entry at all, because the loop below only visits
            // orders found.
            var listKey = shippingorderids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var orderInfoRepo = unity.Resolve<CrudRepository<shipping_order>>();
            var detailRepo = unity.Resolve<CrudRepository<shipping_stockup_detail>>();
            var outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var outboundFunction = unity.Resolve<OutboundFunction>();
            List<SyncResult> lstResult = new List<SyncResult>();
            try
            {
                List<string> orderlist = new List<string>();
                // Each found order goes through a filter; only orders that pass every check reach
                // orderlist, while rejected ones get their own failure result and do not stop the
                // others.
                foreach (var orderInfo in orderInfoRepo.GetByQuery(q => listKey.Contains(q.SHIPPING_ORDER_ID)))
                {
                    // Cancelled or closed orders cannot be rolled back, so they are rejected
                    // before any status or wave check runs.
                    if (orderInfo.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || orderInfo.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                    {
                        lstResult.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = orderInfo.SHIPPING_ORDER_ID,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("OutboundInfoService_000196")//"订单已经取消或者已关闭，已拣货信息已不可回滚"
                        });

                        continue;
                    }

                    //检查命令状态
                    try
                    {
                        // Both checks throw on failure; the catch below turns the exception into a
                        // per-order result instead of ending the batch.
                        outboundFunction.CheckShippingOrderStatus(unity, orderInfo.SHIPPING_ORDER_ID, OrderOptionStep.Stockup);
                        CheckWaveStockup(unity, orderInfo);
                    }
                    catch (System.Exception ex)
                    {
                        string messageCode = null;
                        // Only a BusinessException carries a message code, so other exceptions
                        // leave ERROR_MSG_CODE null and report the raw message.
                        if (ex is BusinessException)
                        {
                            messageCode = (ex as BusinessException).MesssageCode;
                        }
                        lstResult.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = orderInfo.SHIPPING_ORDER_ID,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = ex.Message,
                            ERROR_MSG_CODE = messageCode
                        });

                        continue;
                    }

                    orderlist.Add(orderInfo.SHIPPING_ORDER_ID);
                }

                // When every order was rejected, the per-order failures already explain why, so
                // nothing further is queried or updated.
                if (!orderlist.Any())
                {
                    return lstResult;
                }


                //根据出货单id，获取所有的结果
                var list = detailRepo.GetByQuery(q => orderlist.Contains(q.SHIPPING_ORDER_ID) && q.STOCKUP_STATUS_SC == OrderStockupStatus.New);

                // When none of the accepted orders has a New stock-up line, a single failure is
                // reported with the whole input string as DATA_ID rather than one entry per order.
                if (!list.Any())
                {
                    lstResult.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = shippingorderids,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("OutboundInfoService_000197")
                    });

                    return lstResult;
                }


                //按照SKU汇总

                var distinctSku = list.Select(s => s.SKU_ID).Distinct().ToList();

                //用于多线程处理的部分集合
                List<SaveDelegate> alldelegate = new List<SaveDelegate>();
                List<object> itmcon = new List<object>();
                List<IAsyncResult> ResultList = new List<IAsyncResult>();


                foreach (var item in distinctSku)
                {
                    //按照Sku来计算聚集，同Sku要排除被占用的库存 前提要  插入1次
                    var roll = list.Where(w => w.SKU_ID == item)
                       .OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID.ToString()).ToList();

                    SaveDelegate deleg = new SaveDelegate(SaveCancelStockup);

                    
                    // Each entry in itmcon is the full list of stock-up lines for one SKU, so each
                    // worker call below handles a single SKU.
                    itmcon.Add(roll);
                    alldelegate.Add(deleg);
                }

                // ThreadExecLimit shapes the per-SKU lists for MultiTaskFactory, which runs
                // SaveCancelStockup on each item and gathers the returned SyncResults.
                var ThreadResult = SCM.WMS7.Service.Common.MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<shipping_stockup_detail>(itmcon), (item, index) => SaveCancelStockup(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh));

                lstResult.AddRange(ThreadResult);

                // The original ID string is passed, including orders rejected above, together with
                // every result gathered so far, so the status update can see which orders
                // succeeded.
                string strOrderStatusUpdateResult = outboundFunction.UpdateOrderStatus(shippingorderids, OrderOptionStep.Stockup, true, lstResult, wh);

                // A non-empty string from UpdateOrderStatus is treated as an error text and
                // appended as an extra failure after the per-SKU results.
                if (!string.IsNullOrEmpty(strOrderStatusUpdateResult))
                {
                    lstResult.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = shippingorderids,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + strOrderStatusUpdateResult
                    });
                }
            }
            catch (System.Exception ex)
            {
                // Any exception not handled above, whether from the detail query, the worker run
                // or the status update, becomes one failure keyed by the full ID string, and the
                // results gathered before it are kept.
                lstResult.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = shippingorderids,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message
                });
            }

            return lstResult;
        }



        public List<SyncResult> DetailCancelStockup(List<ShippingStockupDetailQueryDTO> shippingStockupDetailList, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> lstResult = new List<SyncResult>();
            // GroupBy plus ToDictionary turns the flat list into one entry per shipping order,
            // whose value is that order's LINE_ID values as strings, so each order gets one call
            // with a comma-joined ID list.
            foreach (KeyValuePair<string, List<string>> item in shippingStockupDetailList.GroupBy(s => s.SHIPPING_ORDER_ID).ToDictionary(s => s.Key, s => s.Select(i => i.LINE_ID.ToString()).ToList()))
            {
                // The third argument passes on the caller's warehouse config. The last argument
                // is false, so the IDs are matched against detail LINE_ID, not ORDER_LINE_ID.
                lstResult.AddRange(DetailCancelStockup(item.Key, string.Join(',', item.Value), wh, false));
            }

            return lstResult;
        }

        /// <summary>
        /// 根据出货订单号，批量计算
        /// </summary>
        /// <param name="shippingStockupDetailList"></param>
        /// <returns></returns>
        public List<SyncResult> DetailDeleteStockup(List<ShippingStockupDetailQueryDTO> shippingStockupDetailList, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> lstResult = new List<SyncResult>();
            // Lines are grouped per shipping order in the same way as for cancelling, and
            // DeleteStockup receives each order's LINE_IDs as one comma-joined string.
            foreach (var item in shippingStockupDetailList.GroupBy(s => s.SHIPPING_ORDER_ID).ToDictionary(s => s.Key, s => s.Select(i => i.LINE_ID.ToString()).ToList()))
            {
                lstResult.AddRange(DeleteStockup(item.Key, string.Join(',', item.Value), wh));
            }
            return lstResult;
        }







        /// <summary>
        /// Cancels selected New stock-up lines of a single order; lineids are matched against
        /// detail LINE_ID, or against ORDER_LINE_ID when isCancelByOrderLineids is true.
        /// </summary>
        public List<SyncResult> DetailCancelStockup(string shippingorderid, string lineids, WHConfigQueryDTO wh = null, bool isCancelByOrderLineids = false)
        {
            List<SyncResult> lstResult = new List<SyncResult>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            // decimal.Parse runs before the try block, so a non-numeric ID throws a
            // FormatException to the caller instead of producing a failure result.
            var listKey = lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => decimal.Parse(s)).ToList();
            var detailRepo = unity.Resolve<CrudRepository<shipping_stockup_detail>>();
            var orderInfoRepo = unity.Resolve<CrudRepository<shipping_order>>();
            var outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var outboundFunction = unity.Resolve<OutboundFunction>();
            // The order is loaded before the checks; a missing order yields null, which
            // CheckWaveStockup accepts without error.
            shipping_order orderInfo = orderInfoRepo.GetByID(shippingorderid);
            try
            {
                //检查命令状态
                try
                {
                    outboundFunction.CheckShippingOrderStatus(unity, shippingorderid, OrderOptionStep.Stockup);
                    CheckWaveStockup(unity, orderInfo);
                }
                catch (Exception ex)
                {
                    // Unlike the whole-order path, a failed check here ends the call at once with
                    // one result, and no message code is copied from the exception.
                    lstResult.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = shippingorderid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                    return lstResult;
                }


                //根据出货单id，获取所有的结果
                List<shipping_stockup_detail> list = null;


                // The flag chooses which column the parsed numbers are compared with; both queries
                // keep only lines still in status New.
                if (isCancelByOrderLineids)
                {
                    list = detailRepo.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid && listKey.Contains((decimal)q.ORDER_LINE_ID) && q.STOCKUP_STATUS_SC == OrderStockupStatus.New);
                }
                else
                {
                    list = detailRepo.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid && listKey.Contains(q.LINE_ID) && q.STOCKUP_STATUS_SC == OrderStockupStatus.New);
                }


                //按照SKU汇总

                var distinctSku = list.Select(s => s.SKU_ID).Distinct().ToList();

                //用于多线程处理的部分集合
                List<SaveDelegate> alldelegate = new List<SaveDelegate>();
                List<object> itmcon = new List<object>();
                List<IAsyncResult> ResultList = new List<IAsyncResult>();


                foreach (var item in distinctSku)
                {
                    //按照Sku来计算聚集，同Sku要排除被占用的库存 前提要  插入1次
                    var roll = list.Where(w => w.SKU_ID == item)
                       .OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID.ToString()).ToList();


                    SaveDelegate deleg = new SaveDelegate(SaveCancelStockup);


                    itmcon.Add(roll);
                    alldelegate.Add(deleg);
                }

                // Each SKU group is cancelled by SaveCancelStockup in the same way as in
                // CancelStockup.
                var ThreadResult = SCM.WMS7.Service.Common.MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<shipping_stockup_detail>(itmcon), (item, index) => SaveCancelStockup(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh));



                lstResult.AddRange(ThreadResult);
                // An empty list means the workers returned nothing, for example when no New line
                // matched; this is reported as a failure and the operation record and status
                // update are skipped.
                if (lstResult.Count == 0)
                {
                    lstResult.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = shippingorderid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("OutboundInfoService_000197")
                    });

                    return lstResult;
                }
                // The operation record is written only when at least one result came back, even if
                // every result is a failure.
                ShippingOrderOperationNew(shippingorderid, "OutboundInfoService_000140", string.Empty, "OutboundInfoService_000375", "SHIPPING_ORDER");
                
                //更新出货单状态
                string strOrderStatusUpdateResult = outboundFunction.UpdateOrderStatus(shippingorderid, OrderOptionStep.Stockup, true, lstResult, wh);

                // A non-empty return from UpdateOrderStatus is an error text and is added as one
                // more failure.
                if (!string.IsNullOrEmpty(strOrderStatusUpdateResult))
                {
                    lstResult.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = shippingorderid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + strOrderStatusUpdateResult
                    });
                }
            }

            catch (System.Exception ex)
            {
                // Exceptions thrown inside the try are reported as one failure for the order, and
                // results collected before the exception are still returned.
                lstResult.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = shippingorderid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message
                });

            }

            // The returned list may hold a mix of success and failure entries; callers tell them
            // apart by IS_OK.
            return lstResult;

        }

        /// <summary>
        /// 波次检查 before the order's stock-up is cancelled: an order on a wave (IS_WAVE "Y" / WAVE_ID)
        /// needs that wave to exist, since its stock-up lines are the wave's.
        /// </summary>
        private void CheckWaveStockup(IWmsWorkContext unity, shipping_order order)
        {
            // Orders without a wave, and a null order, pass without any lookup.
            if (order == null || string.IsNullOrEmpty(order.WAVE_ID))
            {
                return;
            }
            // The wave is looked up by primary key; when no row exists, a BusinessException is
            // thrown whose text contains the wave ID, and callers catch it as a failed check.
            if (unity.Resolve<CrudRepositoryBase>().GetByID<wave>(order.WAVE_ID) == null)
            {
                throw new BusinessException(string.Format(C.R("SkuManage_000740"), C.R("WAVE_ID"), order.WAVE_ID));
            }
        }
    }
}
