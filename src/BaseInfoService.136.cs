/*
 * Picks allocated shipping pick details and binds the picked details to a shipping container. It
 * turns the search DTO into a query over shipping_pick_detail and keeps open lines with allocated
 * quantity, optionally only those of one customer. It then spends the requested quantity order by
 * order and line by line through PickProcessor, committing after each order. Finally it attaches
 * everything picked to the container. Failures come back as EXEC_RESULT "N" with a message, and
 * success returns "Y" with the processed order ids joined by commas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 封捆箱子绑定容器
        /// </summary>
        /// <param name="pickSearchDto"></param>
        /// <param name="pickSaveDto"></param>
        public WebApiResult PickBindingContainer(ShippingPickBindingContainerDTO pickSearchDto, ShippingPickBindingContainerDTO pickSaveDto)
        {
            // Collects the failure text; any non-empty value at the end turns the result into "N".
            var strMsg = string.Empty;
            // The container id is required up front, even though the binding step further down
            // tests it again.
            if (string.IsNullOrWhiteSpace(pickSearchDto.SHIPPING_CONTAINER_ID))
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000113") };
            }

            var orderids = new List<string>();
            var repo = unity.Resolve<CrudRepositoryBase>();
            var pickProcessor = unity.Resolve<PickProcessor>();
            var scontainerService = unity.Resolve<ShippingContainerService>();
            var unitofork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            var search = new SearchParameters();
            // Builds search.QueryModel from the filled fields of pickSearchDto; if it yields no
            // conditions, the call is rejected rather than querying every pick detail.
            CommonMethod.GetSqlWhereByModel<ShippingPickBindingContainerDTO, shipping_pick_detail>(search, pickSearchDto, "", false, false, false, true, null, false);
            if (!search.QueryModel.Items.Any()) return new WebApiResult
            {
                EXEC_RESULT = "N",
                ERROR_MSG = C.R("WebApiService_000112")
            };
            // Details are ordered by ascending ALLOCATED_QTY, so smaller allocations within a line
            // are used up first when the quantity is split.
            var data = unitofork.DataContext.shipping_pick_detail.Where(search.QueryModel, "");
            // 先从配货详情中筛选出数据
            List<shipping_pick_detail> details = data.Where(o => o.ALLOCATED_QTY > 0 && o.ORDER_STATUS_SC != CommonStatus.Closed && o.ORDER_STATUS_SC != CommonStatus.Cancelled)
                .OrderBy(o => o.ALLOCATED_QTY).ToList();
            // With a customer given, only details whose order has a shipping_trade_partner row for
            // that customer are kept.
            if (details.Any() && !string.IsNullOrEmpty(pickSearchDto.CUSTOMER_ID))
            {
                var ordersids = details.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var disorderpartners = repo.GetByQuery<shipping_trade_partner>(q => ordersids.Contains(q.SHIPPING_ORDER_ID) && q.CUSTOMER_ID == pickSearchDto.CUSTOMER_ID);
                ordersids = disorderpartners.Select(s => s.SHIPPING_ORDER_ID).ToList();
                details = details.Where(w => ordersids.Contains(w.SHIPPING_ORDER_ID)).ToList();
            }
            if (details.Any())
            {
                if ((pickSearchDto.PICKED_QTY ?? 0) > 0)
                {
                    // An explicit PICKED_QTY above the total allocated quantity of the matched
                    // details is rejected before anything is picked.
                    if (details.Sum(s => s.ALLOCATED_QTY) < pickSearchDto.PICKED_QTY)
                    {
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000103") };
                    }
                }
                var orders = details.GroupBy(g => g.SHIPPING_ORDER_ID);
                try
                {
                    var needpickqty = pickSearchDto.PICKED_QTY ?? 0;
                    // A null or zero PICKED_QTY means pick the full allocated quantity of all
                    // matched details.
                    if (needpickqty == 0) needpickqty = details.Sum(s => s.ALLOCATED_QTY) ?? 0;
                    List<shipping_pick_detail> resultlist = new List<shipping_pick_detail>();
                    foreach (var orderitem in orders)
                    {
                        // All pick details of the order are loaded from the repository, not only
                        // the filtered ones, and handed to the processor as context.
                        var picks = repo.GetByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == orderitem.Key);
                        var distinctitems = orderitem.Select(s => new { SHIPPING_ORDER_ID = s.SHIPPING_ORDER_ID, ORDER_LINE_ID = s.ORDER_LINE_ID })
                            .Distinct().ToList();
                        decimal pickedqty = 0;
                        foreach (var item in distinctitems)
                        {
                            //订单中的明细行全部锭货完成，开始创建容器单拣货
                            // Batched (the line by its own SQL, the header left to the order's steps below), as the
                            // other callers of ExecSql and UpdateDetailsStatus set it up (BaseInfoService.137).
                            pickProcessor.SetProcessData(item.SHIPPING_ORDER_ID, item.ORDER_LINE_ID.Value, picks, true, true, false, true, true, false);
                            // When no wave was requested, the first processed order's WAVE_ID is
                            // copied onto the search DTO and kept for later lines.
                            if (string.IsNullOrEmpty(pickSearchDto.WAVE_ID) && !string.IsNullOrEmpty(pickProcessor.Order.WAVE_ID))
                            {
                                pickSearchDto.WAVE_ID = pickProcessor.Order.WAVE_ID;
                            }
                            var itempicks = details.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == item.ORDER_LINE_ID.Value).ToList();
                            // If the line's allocation does not cover what is still needed, the
                            // whole line is picked as allocated and the remainder carries on to
                            // the next line.
                            if (itempicks.Sum(s => s.ALLOCATED_QTY) < needpickqty)
                            {
                                needpickqty = CommonMethod.GetDecReduce(needpickqty, itempicks.Sum(s => s.ALLOCATED_QTY));
                            }
                            else
                            {
                                // Maps each pick detail to the quantity to pick from it. For
                                // example, with 2 still needed and details allocated 5 and 7, the
                                // first gets 2 and need drops to 0. The second then gets 0,
                                // because 7 is greater than 0.
                                var beforeDic = new Dictionary<shipping_pick_detail, decimal>();
                                foreach (var pick in itempicks)
                                {
                                    var qty = pick.ALLOCATED_QTY ?? 0;
                                    if (qty > needpickqty)
                                    {
                                        qty = needpickqty;
                                        needpickqty = 0;
                                    }
                                    else
                                    {
                                        needpickqty = CommonMethod.GetDecReduce(needpickqty, qty);
                                    }
                                    beforeDic.Add(pick, qty);
                                }

                                // Passes the split quantities to the processor before the pick
                                // runs.
                                pickProcessor.SetPickDetails(beforeDic);

                                itempicks = beforeDic.Keys.Select(s => s).ToList();
                            }
                            // Values from pickSaveDto are mapped onto each detail before the pick
                            // action runs on them.
                            if (pickSaveDto != null)
                            {
                                //填充ID
                                itempicks.ForEach(f => CommonMethod.MapData(pickSaveDto, f, null, "", false, false, true));
                            }
                            //执行拣货动作
                            pickProcessor.ManualExceute(itempicks, true, pick => { });
                            // The line's stock SQL runs now: the next line's SetProcessData starts a new batch.
                            pickProcessor.ExecSql();
                            // Gathers this line's picked details for the container binding after
                            // the loop.
                            resultlist.AddRange(pickProcessor.PickDetails);
                            // Sums PICKED_QTY over the line's processed details into the order
                            // total used by UpdateOrderInfo.
                            pickedqty += pickProcessor.PickDetails.Sum(s => s.PICKED_QTY) ?? 0; //订单已拣货数量
                            // Once the requested quantity is met, the other lines of this order
                            // are skipped and later orders in the loop are not processed.
                            if (needpickqty == 0)
                            {
                                break;
                            }
                        }
                        //更新订单拣货数量信息
                        pickProcessor.UpdateOrderInfo(pickedqty);
                        //执行拣货流程
                        pickProcessor.ExecSql();
                        //修改发运明细状态
                        pickProcessor.UpdateDetailsStatus();
                        //修改订单状态
                        pickProcessor.UpdateOrderStatus();
                        // Commit runs once per order, before the next order starts. A later
                        // exception therefore only reaches the Reset in the catch after earlier
                        // orders were committed.
                        unitofork.Commit();
                        //发送消息
                        pickProcessor.SendMessageToOMS();
                        // Records the order id for the success result.
                        orderids.Add(orderitem.Key);
                        // Stops processing further orders once the requested quantity is fully
                        // spent.
                        if (needpickqty == 0)
                        {
                            break;
                        }
                    }
                    // Binding is skipped when nothing was picked.
                    if (!string.IsNullOrEmpty(pickSearchDto.SHIPPING_CONTAINER_ID) && resultlist.Any())
                    {
                        //绑定容器
                        string customerId = string.Empty;
                        if (!string.IsNullOrEmpty(pickSearchDto.CUSTOMER_ID))
                        {
                            customerId = pickSearchDto.CUSTOMER_ID;
                        }
                        else
                        {
                            // Without a customer in the request, the partner of the last order the
                            // processor handled is used.
                            customerId = pickProcessor.OrderPartner.CUSTOMER_ID;
                            pickSearchDto.CUSTOMER_ID = customerId; //此处判断，需要回传封箱绑定客户
                        }
                        // Sets the container and customer before attaching the picked details to
                        // it.
                        scontainerService.SetData(pickSearchDto.SHIPPING_CONTAINER_ID, customerId);
                        scontainerService.Attached(resultlist);
                    }
                }
                catch (Exception ex)
                {
                    // The exception text is appended to the resource message, so the caller sees
                    // the underlying cause.
                    strMsg += C.R("WebApiService_000108:") + ex.Message;
                    try
                    {
                        // Reset has its own try so that a failure while resetting is only logged
                        // and the original error is still returned.
                        unitofork.Reset();
                    }
                    catch (Exception rex)
                    {
                        LogEx.LogDebug(rex.Message);
                    }
                }
            }
            else
            {
                // No open allocated detail matched the query (or the customer filter).
                strMsg = C.R("WebApiService_000109");
            }

            if (!string.IsNullOrEmpty(strMsg))
            {
                return new WebApiResult
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = strMsg
                };
            }

            // Distinct removes repeated order ids before they are joined into the comma-separated
            // ID.
            return new WebApiResult
            {
                EXEC_RESULT = "Y",
                ID = string.Join(",", orderids.Distinct().ToArray())
            };
        }
    }
}
