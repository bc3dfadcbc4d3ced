/*
 * Handles reversal operations on a shipping order: reopening closed detail lines, returning an
 * order to open, deleting or cancelling it, and undoing a close. Most public methods first call
 * Init and CheckOrderExist, which set up _order and related collections used later. Changes are
 * made either to tracked entities or by appending SQL to one StringBuilder and running it in a
 * single ExecuteSqlRaw call. Each path ends with a _unitofWork.Commit, and several also write an
 * operation-log entry through OutboundCommonMethod.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Autofac;
using FunctionStatusProxyService;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utilities;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Searchs.Core.Utilities;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.Enum;
using SCM.RoleManage.DTO.Outside;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service
{
    public partial class ShippingService : IShippingService, IAppService
    {
        /// <summary>
        /// 实现 <see cref="IOutboundManageService.UndoCloseDetail"/> 接口，取消发货单明细关闭。
        /// </summary>
        public List<SyncResult> UndoCloseDetail(string shippingorderid, string lineids)
        {
            // One SyncResult with IS_OK "N" is added for each requested line that is not Closed. A
            // single "Y" is added only when no line failed.
            List<SyncResult> result = new List<SyncResult>();
            // lineids is a comma-separated list of LINE_ID values; empty entries are dropped.
            // Convert.ToDecimal throws on any entry that is not numeric, so "1,,3" gives [1, 3]
            // but "1,a" fails before anything is read.
            List<decimal> listKey=lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(n => Convert.ToDecimal(n)).ToList();
            // All detail and stockup rows of the order are loaded, not just the requested lines,
            // because the header status and the close step below depend on every line.
            var orderDetailLst = _crud.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == shippingorderid);
            var orderDetaiStockuplLst = _crud.GetByQuery<shipping_stockup_detail>(q => q.SHIPPING_ORDER_ID == shippingorderid);
            var outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();
            if (orderDetailLst != null)
            {
                foreach (var item in orderDetailLst.Where(q=>listKey.Contains(q.LINE_ID)).ToList())
                {
                    // Only lines already in Closed can be reopened; any other requested line is
                    // reported back and left unchanged.
                    if (item.ORDER_STATUS_SC != OrderStatus.Closed)
                    {
                        result.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("LINE_ID") + ":{0}," + C.R("Outbound_001114"), item.LINE_ID)
                        });
                        continue;//非已关闭的先不管
                    }
                    // A reopened line goes back to Shipped if part of it has already shipped,
                    // otherwise to New. For example, SHIPPED_QTY 4 gives Shipped, while 0 gives
                    // New.
                    item.ORDER_STATUS_SC = item.SHIPPED_QTY > 0 ? OrderStatus.Shipped : CommonStatus.New;
                    CommonMethod.AutoFillModelData(item, _unity);
                    // Stockup rows with the same LINE_ID are reset to New, so that preparation for
                    // the reopened line can start again.
                    orderDetaiStockuplLst.Where(q => q.LINE_ID == item.LINE_ID).ToList().ForEach(q => { q.STOCKUP_STATUS_SC = ProcessStatus.New; });

                    //插入操作记录表
                    outboundCommonMethod.ShippingOrderOperationNew(shippingorderid, String.Empty,
                        "OutboundInfoService_000032", String.Empty,
                        "UNDO_CLOSE", _unity);

                }

                //出库单明细都处理已
                if (result.FirstOrDefault(q => q.IS_OK == "N") == null)
                {
                    // Gets the order's process step whose EXECUTE_OPSTEP_SC is Closed; it may be
                    // absent, so every later use checks for null.
                    var process = _crud.GetByQuery<shipping_process_list>(q => q.ORDER_ID == shippingorderid && q.EXECUTE_OPSTEP_SC == CommonStatus.Closed).FirstOrDefault();//获取关闭工序
                    //获取出库单明细工序
                    var orderDetailOpstep噢截 = orderDetailLst.Select(q => q.ORDER_STATUS_SC).Distinct().ToList();
                    //判断单头应该是什么状态？
                    var orderHeaderOpsteps = _crud.GetByID<shipping_order>(shippingorderid);
                    // The header status is recomputed from the full detail list after the line
                    // statuses have changed.
                    orderHeaderOpsteps.ORDER_STATUS_SC = outboundCommonMethod.GetShippingOrderStatus(orderHeaderOpsteps.SHIPPING_ORDER_ID, _unity, orderDetailLst);
                    CommonMethod.AutoFillModelData(orderHeaderOpsteps, _unity);

                    //工序状态
                    if (process != null && (orderDetailLst.Count == 1 || (orderDetailLst.Count > 1 && !orderDetailOpstep噢截.Contains(OrderStatus.Closed))))
                    {
                        process.PROCESS_STATUS = ProcessStatus.Processing;
                        process.EXECUTE_B_DATE = null;
                        process.EXECUTE_E_DATE = null;
                    }
                    else if (process != null)
                    {
                        process.PROCESS_STATUS = ProcessStatus.Complete;
                        process.EXECUTE_E_DATE = null;
                    }
                    if (process != null) CommonMethod.AutoFillModelData(process, _unity);

                    // The commit is reached only when no requested line failed; if any line was
                    // rejected, this whole block, including the commit, is skipped.
                    _unitofWork.Commit();

                    result.Add(new SyncResult()
                    {
                        IS_OK = "Y"
                    });
                }

            }

            // If orderDetailLst is null, the list comes back empty, with neither "Y" nor "N".
            return result;
        }

        /// <summary>
        /// 实现 <see cref="IOutboundManageService.CancelToOpen"/> 接口
        /// </summary>
        public void CancelToOpen(string shippingOrderId)
        {
            // The lock is keyed by the operation name and the order id, so two reopen or
            // processing calls on the same order cannot overlap while it is held.
            using (var lck = QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", shippingOrderId))
            {
                // 30 * 60 * 1000 = 1,800,000 ms, or 30 minutes.
                lck.SetExpireTime(30 * 60 * 1000);
                lck.SetWhId(CommonMethod.GetWhGid(_unity));
                lck.Lock();
                // Stores a "CancelOrderToOpen" marker under the same order id for as long as the
                // lock lasts, so another caller can see which operation holds it.
                _unity.Resolve<CacheManagerEx>().Set<string>(new[] { "ShippingOrderProcessingDescr", shippingOrderId }, "CancelOrderToOpen", lck.ExpireSecondTime);
                Init(shippingOrderId);
                CheckOrderExist();
                // Only an order in status New is accepted before CancelToOpenMian runs.
                CheckOrderStatus(new int[] { OrderStatus.New });
                CancelToOpenMian();
            }
        }


        /// <summary>
        /// 实现 <see cref="IOutboundManageService.CancelToDelete"/> 接口
        /// </summary>
        public void CancelToDelete(string shippingOrderId, bool isDelMain = true)
        {
            Init(shippingOrderId);
            CheckOrderExist();
            try
            {
                //把单的执行步骤到初始态.

                if (_order.ORDER_STATUS_SC != OrderStatus.New)
                {
                    CancelToOpenMian();
                }

                StringBuilder sql = new StringBuilder();
                var idParam = "SHIPPING_ORDER_ID";
                // Each call is passed the same builder, and the batch runs once at 178. Child
                // tables come before SHIPPING_ORDER, which is deleted last.
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_DETAIL_UDF", idParam, _order.SHIPPING_ORDER_ID, sql);
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_DETAIL_LOT", idParam, _order.SHIPPING_ORDER_ID, sql);
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_ORDER_DETAIL", idParam, _order.SHIPPING_ORDER_ID, sql);
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_EQUIPMENT_DETAIL", idParam, _order.SHIPPING_ORDER_ID, sql);
                // With isDelMain false, the header, process, partner and transport rows are kept,
                // and only the detail-level tables are removed.
                if(isDelMain)
                {
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_UDF", idParam, _order.SHIPPING_ORDER_ID, sql);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_PROCESS_LIST", "ORDER_ID", _order.SHIPPING_ORDER_ID, sql);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_PROCESS", "ORDER_ID", _order.SHIPPING_ORDER_ID, sql);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_TRADE_PARTNER", idParam, _order.SHIPPING_ORDER_ID, sql);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_TRANSPORT", idParam, _order.SHIPPING_ORDER_ID, sql);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_ORDER", idParam, _order.SHIPPING_ORDER_ID, sql);
                }
                else
                {
                    // Because the details are gone, the header's totals and SKU count are set to 0
                    // so they match an order with no lines.
                    CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, "SHIPPING_ORDER", new Dictionary<string, object>
                    {
                        {"TOTAL_ORDER_QTY",0},
                        {"TOTAL_GROSS_WGT",0},
                        {"TOTAL_VOLUME",0},
                        {"TOTAL_AMOUNT",0},
                        {"TOTAL_CASE_QTY",0},
                        {"TOTAL_INVOICE_AMOUNT",0},
                        {"SKU_COUNT",0},
                        {"ACTUAL_WEIGHT",0},
                    }, new Dictionary<string, object>
                    {
                        { "SHIPPING_ORDER_ID", _order.SHIPPING_ORDER_ID },
                    }, sql);
                }
                // The batch is sent to the database only if at least one statement was appended.
                if (sql.Length > 0)
                {
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(sql.ToString());
                }

                _unitofWork.Commit(true);
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// 实现 <see cref="IOutboundManageService.CancelToCanceled"/> 接口
        /// </summary>
        public void CancelToCanceled(string shippingOrderId)
        {
            Init(shippingOrderId);
            CheckOrderExist();
            var outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();
            try
            {
                //把单的执行步骤到初始态.

                if (_order.ORDER_STATUS_SC != OrderStatus.New)
                {
                    CancelToOpenMian();
                }

                StringBuilder sql = new StringBuilder();
                var idParam = "SHIPPING_ORDER_ID";
                // Every detail line of the order is set to Cancelled, not just open ones.
                CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, "SHIPPING_ORDER_DETAIL", new Dictionary<string, object>
                {

                    {"ORDER_STATUS_SC",CommonStatus.Cancelled}
                }, new Dictionary<string, object>
                {
                    { idParam, _order.SHIPPING_ORDER_ID },
                }, sql);

                CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, "SHIPPING_ORDER", new Dictionary<string, object>
                {

                    {"ORDER_STATUS_SC",CommonStatus.Cancelled}
                }, new Dictionary<string, object>
                {
                    { idParam, _order.SHIPPING_ORDER_ID },
                }, sql);

                // Only process rows whose step is Cancelled are matched, and they are marked
                // Complete with both start and end set to now.
                CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, "SHIPPING_PROCESS_LIST", new Dictionary<string, object>
                {
                    {"PROCESS_STATUS",ProcessStatus.Complete},
                    {"EXECUTE_B_DATE ",DateTime.Now},
                    {"EXECUTE_E_DATE",DateTime.Now}
                }, new Dictionary<string, object>
                {
                    { "ORDER_ID", _order.SHIPPING_ORDER_ID },
                    {"EXECUTE_OPSTEP_SC",CommonStatus.Cancelled},
                }, sql);

                // The operation log entry is written only when SQL was generated, and it is passed
                // _unitofWork so it joins the same commit.
                if (sql.Length > 0)
                {
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(sql.ToString());

                    //插入操作记录表
                    outboundCommonMethod.ShippingOrderOperationNew(_order.SHIPPING_ORDER_ID, String.Empty,
                       "ReviewService_000002", String.Empty,
                       "ReviewService_000064", _unity, _unitofWork);

                }

                _unitofWork.Commit(true);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 实现 <see cref="IOutboundManageService.RevokerClosed"/> 接口
        /// </summary>
        public void RevokerClosed(string shippingOrderId)
        {
            Init(shippingOrderId);
            CheckOrderExist();
            // Undoing a close is allowed only from Closed; any other status raises a
            // BusinessException built with the order id.
            if (_order.ORDER_STATUS_SC != CommonStatus.Closed)
            {
                throw new BusinessException(string.Format(C.R("Outbound_000402"),shippingOrderId));
            }
            var pickDetailLst = _crud.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId);
            if (pickDetailLst.Any())
            {
                pickDetailLst.ForEach(n =>
                {
                    // Every pick row of the order is set back to Shipped.
                    n.ORDER_STATUS_SC = OrderStatus.Shipped;
                });
            }
            var stockupDetailLst = _crud.GetByQuery<shipping_stockup_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId);
            if (stockupDetailLst.Any())
            {
                stockupDetailLst.ForEach(n =>
                {
                    // Examples: STOCKUP_QTY 5 with PICKED_QTY 3 gives Processing; 5 with 5 gives
                    // Complete; 5 with 0 gives New. A row with STOCKUP_QTY 0 is Complete, because
                    // 0 <= PICKED_QTY.
                    if (n.PICKED_QTY > 0 && n.STOCKUP_QTY > n.PICKED_QTY)
                    {
                        n.STOCKUP_STATUS_SC = ProcessStatus.Processing;
                    }
                    else if (n.STOCKUP_QTY <= n.PICKED_QTY)
                    {
                        n.STOCKUP_STATUS_SC = ProcessStatus.Complete;
                    }
                    else
                    {
                        n.STOCKUP_STATUS_SC = ProcessStatus.New;
                    }
                });
            }
            var outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();
            var config = _unity.Resolve<WHConfigQueryDTO>();
            foreach (var item in Details)
            {
                // Each detail status is recomputed from its own data, with the warehouse config
                // passed in.
                item.ORDER_STATUS_SC = outboundCommonMethod.GetShippingOrderDetailStatus(item.SHIPPING_ORDER_ID, item.LINE_ID, _unity, shippingOrderDetail: item, wh: config);
            }

            // The Closed step in AllProcess is reset to New with no dates, and the header status
            // at 307 is derived from that reset step.
            var reviewProcess = AllProcess.Find(q => q.EXECUTE_OPSTEP_SC == CommonStatus.Closed);
            reviewProcess.PROCESS_STATUS = ProcessStatus.New;
            reviewProcess.EXECUTE_B_DATE = null;
            reviewProcess.EXECUTE_E_DATE = null;

            _order.ORDER_STATUS_SC =GetRevokerClosedOrderStatus(reviewProcess);

            var orderProcess = _crud.Get<shipping_process>(n => n.ORDER_ID == shippingOrderId);
            // The operation flow is rebuilt from AllProcess after the Closed step has been reset,
            // so the flow reflects the reopened state.
            orderProcess.ORDER_OPERATION_FLOW =
                CommonMethod.GetOperationFlowStatus(_order.SHIPPING_ORDER_ID, orderProcess.ORDER_OPERATION_FLOW, AllProcess);

            outboundCommonMethod.ShippingOrderOperationNew(shippingOrderId, String.Empty,
                "Outbound_000112", String.Empty,
               "InboundInfoService_000111", _unity);

            _unitofWork.Commit(true);
        }



    }
}
