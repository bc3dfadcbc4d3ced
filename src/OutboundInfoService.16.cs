/*
 * Preallocates stock for the lines of a shipping order, and cancels such preallocations.
 * Preallocate checks each selected line's status and rule, runs the line's configured
 * preallocation, and totals the quantity added; it commits only if no message was collected.
 * CancelPreallocate deletes the matching preallocation rows and subtracts their quantities from
 * the line and order totals. It then resets statuses to New or Processing and commits only if no
 * error was collected. Both resolve their repositories and unit of work from the Unity container
 * on each call, and the setters at the end swap the collaborators this instance uses.
 */
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Infrastructure;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.Model;
using SCM.Contract.TMS7.Model;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.BasicData;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.ShipmentPlanOrder;
using SCM.WMS7.DTO.Returns;
using SCM.WMS7.LocalResource;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Basic.Ownership;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inb.Accumulator;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.InvProvide.ReUse;
using SCM.WMS7.Service.Inv.OutboundRecommend;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.BatchEdit;
using SCM.WMS7.Service.Outbound.OrderDivider;
using SCM.WMS7.Service.Outbound.OrderGenerateData;
using SCM.WMS7.Service.Outbound.OrderPreProcessor;
using SCM.WMS7.Service.ReturnGoods;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.Contract.WMS7.Model;
using SCM.WMS7.Service.Outbound.OutboundOrderGenerate;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 预配页面预配按钮
        /// </summary>
        public string Preallocate(string shippingorderid, string lineids)
        {
            // msg gathers every per-line problem as text; an empty msg at the end both triggers
            // the commit and is the value returned on success.
            string msg = string.Empty;
            var context = UnityTool.GetUnityContainer();
            var crudShipping = context.Resolve<CrudRepository<shipping_order>>();
            var crudDetail = context.Resolve<CrudRepository<shipping_order_detail>>();
            var crudPreDetail = context.Resolve<CrudRepository<shipping_preallocate_detail>>();
            var crudPreallocateRule = context.Resolve<CrudRepository<preallocate_rule>>();
            var crudOwner = context.Resolve<CrudRepository<owner>>();
            var unitOfWork = context.Resolve<UnitOfWork<scmwmsContext>>();
            OutboundCommonMethod outboundCommon = context.Resolve<OutboundCommonMethod>();
            OutboundFunction outboundFunction = context.Resolve<OutboundFunction>();
            CrudRepositoryBase repositoryBase = context.Resolve<CrudRepositoryBase>();

            CommonMethod.GetSysCodeDictonary("OrderStatus", context);

            // A missing order is reported as a returned message rather than an exception.
            var queryShipping = crudShipping.GetByID(shippingorderid);
            if (queryShipping == null)
            {
                return string.Format("{0}," + C.R("OutboundInfoService_000094"), shippingorderid);
            }
            var processshipping = repositoryBase.GetByID<shipping_process>(shippingorderid);
            // An order with a stock-up process is refused with a BusinessException, which reaches
            // the caller, unlike the per-line checks that only append text.
            if ("Y" == processshipping.IS_ORDER_STOCKUP)
            {
                throw new BusinessException("有备货流程不能执行预分配");
            }

            var exDetail = new DefaultLambdaExpression<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingorderid);
            if (!StringHelper.IsEmpty(lineids))
            {
                var decLineids = lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(n => Convert.ToDecimal(n)).ToList();
                exDetail.Contains("LINE_ID", decLineids);
            }
            var queryDetail = crudDetail.GetByQuery(exDetail.GetExpression());
            // Baseline sum of PREALLOCATED_QTY over every line of the order, ignoring the lineids
            // filter, taken before this run adds anything; it is combined with decTotalPreNum when
            // the header status is set.
            decimal? totalPreCount = crudDetail.GetQueryableByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid).Sum(n => n.PREALLOCATED_QTY);

            decimal decTotalPreNum = 0;
            string preRuleId = string.Empty;
            foreach (var item in queryDetail)
            {
                // Only lines still in New order status are preallocated; others are reported and
                // skipped.
                if (!item.ORDER_STATUS_SC.Equals(OrderStatus.New))
                {
                    msg += string.Format("{0},{1}," + C.R("OutboundInfoService_000095"), item.SHIPPING_ORDER_ID, item.LINE_ID);
                }
                else if (!string.IsNullOrEmpty(queryShipping.PREALLOCATED_STATUS_SC.ToString())
                     && queryShipping.PREALLOCATED_STATUS_SC != ProcessStatus.New
                     && queryShipping.PREALLOCATED_STATUS_SC != ProcessStatus.Processing
                     )
                {
                    msg += string.Format("{0},{1}," + C.R("OutboundInfoService_000096"), item.SHIPPING_ORDER_ID, item.LINE_ID);
                }
                else
                {
                    preRuleId = string.Empty;
                    preRuleId = item.PREALLOCATE_RULE_ID;
                    // Rule lookup falls back from the line's own rule to the owner's default rule;
                    // with neither, the line is reported and skipped.
                    if (string.IsNullOrEmpty(preRuleId))
                    {
                        var ownerInfo = crudOwner.GetByID(queryShipping.OWNER_ID);
                        if (ownerInfo != null && !string.IsNullOrEmpty(ownerInfo.PREALLOCATE_RULE_ID))
                        {
                            preRuleId = ownerInfo.PREALLOCATE_RULE_ID;
                        }
                    }
                    if (string.IsNullOrEmpty(preRuleId))
                    {
                        msg += string.Format("{0},{1}," + C.R("OutboundInfoService_000097"), item.SHIPPING_ORDER_ID, item.LINE_ID);
                        continue;
                    }
                    var queryPreallocate = crudPreallocateRule.GetByID(preRuleId);
                    if (queryPreallocate != null && queryPreallocate.IS_ACTIVE.Equals("Y"))
                    {
                        try
                        {
                            // An empty process logic is treated as ConfigureRule; only that branch
                            // does work, and the other branches leave the line unchanged without a
                            // message.
                            queryPreallocate.PROCESS_LOGIC_SC = string.IsNullOrEmpty(queryPreallocate.PROCESS_LOGIC_SC) ? "ConfigureRule" : queryPreallocate.PROCESS_LOGIC_SC;
                            switch (queryPreallocate.PROCESS_LOGIC_SC)
                            {
                                case "ConfigureRule":
                                    // Snapshot of the line quantity so the increase from this call
                                    // can be measured afterwards.
                                    var qtyBeforePreallocate = item.PREALLOCATED_QTY;
                                    msg += outboundFunction.PreallocateByOrderDetail(item, queryPreallocate, context);
                                    // The test is on the accumulated msg, so a line's status and
                                    // the totals are updated only if no message has been collected
                                    // so far in the loop.
                                    if (!string.IsNullOrEmpty(msg))
                                    {
                                       continue;
                                    }
                                    item.PREALLOCATED_STATUS_SC = PreallocateStatus.Complete;
                                    // Example: quantity 4 before and 10 after gives qtyAddedNow 6,
                                    // added to both the header total and decTotalPreNum.
                                    var qtyAddedNow = CommonMethod.GetDecReduce(item.PREALLOCATED_QTY, qtyBeforePreallocate);
                                    queryShipping.TOTAL_PREALLOCATED_QTY = queryShipping.TOTAL_PREALLOCATED_QTY + qtyAddedNow;
                                    decTotalPreNum = CommonMethod.GetDecPlus(decTotalPreNum, qtyAddedNow);
                                    break;
                                case "CustomizedFunction":
                                    break;
                                case "CustomizedDll":
                                    break;
                                case "CustomizedProc":
                                    break;
                                default:
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure inside preallocation becomes message text and the loop
                            // moves on to the next line.
                            msg += ex.Message;
                            continue;
                        }
                    }
                    else
                    {
                        // Reached when the rule id does not resolve to a rule or the rule's
                        // IS_ACTIVE is not "Y".
                        msg += string.Format("{0},{1},{2}," + C.R("OutboundInfoService_000098"), item.SHIPPING_ORDER_ID, item.LINE_ID, item.PREALLOCATE_RULE_ID);
                    }
                }
            }

            if (string.IsNullOrEmpty(msg))
            {
                // Example: baseline 4 plus 6 added this run against TOTAL_ORDER_QTY 10 gives
                // Complete, any other total gives Processing; a null baseline makes the sum null,
                // so the status is Processing.
                queryShipping.PREALLOCATED_STATUS_SC = (totalPreCount + decTotalPreNum) == queryShipping.TOTAL_ORDER_QTY ? PreallocateStatus.Complete : PreallocateStatus.Processing;
                AutoFillModelData(queryShipping);

                var lineidarr = queryDetail.Select(x => x.LINE_ID).ToList();
                // Records the operation with the processed line ids joined by commas.
                outboundCommon.ShippingOrderOperationNew(queryShipping.SHIPPING_ORDER_ID, string.Empty, "OutboundInfoService_000032", string.Join(",", lineidarr.ToArray()) + "{1},{2}", "VAS_001310,OutboundInfoService_000099", context, unitOfWork, null);
                // No commit is issued when any message was collected.
                unitOfWork.Commit(true);
            }

            return msg;
        }

        /// <summary>
        /// 取消预分配包含取消指定的预分配
        /// </summary>
        public string CancelPreallocate(string shippingorderid, string lineds, string preallocateids)
        {
            var context = UnityTool.GetUnityContainer();
            var crudPreDetail = context.Resolve<CrudRepository<shipping_preallocate_detail>>();
            var crudShipping = context.Resolve<CrudRepository<shipping_order>>();
            var crudDetail = context.Resolve<CrudRepository<shipping_order_detail>>();
            var unitOfWork = context.Resolve<UnitOfWork<scmwmsContext>>();
            OutboundCommonMethod outboundCommon = context.Resolve<OutboundCommonMethod>();
            // Errors are collected here, but only the first is returned; a null return means the
            // cancel succeeded.
            List<string> statusErrorlist = new List<string>();
            try
            {
                var queryOrder = crudShipping.GetByID(shippingorderid);
                if (queryOrder == null)
                {
                    return C.R("VAS_000007");
                }
                // The order filter and the optional line and preallocation id filters below
                // combine, so a row must match all that are given.
                var predetailResult = crudPreDetail.GetQueryableByQuery(n => n.SHIPPING_ORDER_ID == shippingorderid);

                if (!string.IsNullOrEmpty(lineds))
                {
                    var decLineIds = lineds.Split(',').Select(n => Convert.ToDecimal(n)).ToList();
                    predetailResult = predetailResult.Where(n => decLineIds.Contains(n.ORDER_LINE_ID.Value));
                }
                if (!string.IsNullOrEmpty(preallocateids))
                {
                    var guids = preallocateids.Split(',').ToList();
                    predetailResult = predetailResult.Where(n => guids.Contains(n.PREALLOCATE_ID));
                }
                var preList = predetailResult.ToList();
                // An empty selection is recorded as an error; the rest still runs, but the error
                // blocks the commit.
                if (!preList.Any())
                {
                    statusErrorlist.Add(C.R("OutboundInfoService_000100"));
                }

                // Distinct line ids of the selected rows, used only in the operation record.
                var lineidList = preList.Select(x => x.ORDER_LINE_ID).Distinct().ToList();
                var listDetail = crudDetail.GetByQuery(n => n.SHIPPING_ORDER_ID == shippingorderid);
                foreach (var item in preList.GroupBy(n => n.ORDER_LINE_ID))
                {
                    // First throws if a preallocation row names a line absent from the order; the
                    // catch turns that into the returned message.
                    var detail = listDetail.First(f => f.LINE_ID == item.Key);
                    foreach (var num in item)
                    {
                        // Closed rows are reported and kept; their quantity is not subtracted from
                        // the totals.
                        if (num.PREALLOCATED_STATUS_SC.Equals(CommonStatus.Closed))
                        {
                            statusErrorlist.Add(string.Format("{0},{1}" + C.R("OutboundInfoService_000101"), num.SHIPPING_ORDER_ID, num.ORDER_LINE_ID.ToString()));
                            continue;
                        }
                        // Each removed row's quantity comes off both the line and the order header
                        // before the row is deleted.
                        detail.PREALLOCATED_QTY = CommonMethod.GetDecReduce(detail.PREALLOCATED_QTY, num.PREALLOCATED_QTY);
                        queryOrder.TOTAL_PREALLOCATED_QTY = CommonMethod.GetDecReduce(queryOrder.TOTAL_PREALLOCATED_QTY, num.PREALLOCATED_QTY);
                        crudPreDetail.Delete(num);
                    }
                    // Example: a line holding 10 from rows of 4 and 6 drops to 0 and becomes New
                    // if both go, or keeps 6 and becomes Processing if only the 4 goes.
                    detail.PREALLOCATED_STATUS_SC = detail.PREALLOCATED_QTY == 0 ? PreallocateStatus.New : PreallocateStatus.Processing;
                    AutoFillModelData(detail);
                }
                // The sum covers all lines of the order, including untouched ones, so the header
                // stays Processing while any line still holds quantity.
                var totalPreQty = listDetail.Sum(n => n.PREALLOCATED_QTY);
                queryOrder.PREALLOCATED_STATUS_SC = totalPreQty == 0 ? PreallocateStatus.New : PreallocateStatus.Processing;

                // The operation is recorded before the error check and is given the same
                // unitOfWork, which is committed only when no error was collected.
                outboundCommon.ShippingOrderOperationNew(shippingorderid, string.Empty, "OutboundInfoService_000102", string.Join(",", lineidList) + "{1},{2}", "VAS_001310,OutboundInfoService_000103", context, unitOfWork, null);

                // On any collected error the first message is returned without updating the order
                // or committing.
                if (statusErrorlist.Count > 0)
                {
                    return statusErrorlist.FirstOrDefault();
                }
                else
                {
                    crudShipping.Update(queryOrder);
                    unitOfWork.Commit(true);
                }
            }
            catch (Exception ex)
            {
                // An exception is turned into the returned message instead of reaching the caller.
                statusErrorlist.Add(ex.Message);
            }

            return statusErrorlist.FirstOrDefault();
        }
        #region 依賴注入
        /// <summary>
        /// 注入OrderPreProcess
        /// </summary>
        /// <param name="orderPreProcess"></param>
        public void SetOrderPreProcess(IOrderPreProcessor orderPreProcess)
        {
            // Replaces the order pre-processor; later calls on this instance use the given object.
            this.orderPreProcess = orderPreProcess;
        }
        /// <summary>
        /// 注入OrderAllocateInvPreProcess
        /// </summary>
        /// <param name="orderAllocateInvPreProcess"></param>
        public void SetOrderAllocateInvPreProcess(IOrderAllocateInvPreProcessor orderAllocateInvPreProcess)
        {
            // Replaces the pre-processor used for inventory allocation on this instance.
            this.orderAllocateInvPreProcess = orderAllocateInvPreProcess;
        }
        /// <summary>
        /// 订单拆分器接缝（生成订单相关业务接口）
        /// </summary>
        /// <param name="orderGenerateData"></param>
        public void SetOrderGenerateData(IOrderGenerateData orderGenerateData)
        {
            // Replaces the order-generation collaborator on this instance.
            this.orderGenerateData = orderGenerateData;
        }
        /// <summary>
        /// 注入ShippingDetailAllocateReUseInv
        /// </summary>
        /// <param name="shippingDetailAllocateReUseInv"></param>
        public void SetShippingDetailAllocateReUseInv(IShippingDetailAllocateReUseInv shippingDetailAllocateReUseInv)
        {
            // Replaces the detail-allocation collaborator that reuses inventory on this instance.
            this.shippingDetailAllocateReUseInv = shippingDetailAllocateReUseInv;
        }
        #endregion 依赖注入
    }
}
