/*
 * Stocks up chosen lines of an outbound order and reports the outcome as one string.
 * DetailAutoStockup resolves its repositories and services from a per-warehouse container. It
 * rejects the request when the order is closed or cancelled, when the customer's outbound setting
 * contains "10", when the status check fails, or when any chosen line carries a BOM. Otherwise it
 * runs interception, groups the lines by SKU, runs SaveStockupInfo once per group, logs, updates
 * the order status and sends a background message if anything succeeded. CheckMathCaseStockup caps
 * a BOM component's stockup quantity, using free LPN-BOM sets for the main component and the main
 * line's stocked sets for the other components.
 */
using Quantum.FrameWorkCore.WebUI;
using Dapper;
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.WebApi.Module.Mobile;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Web;
using SCM.WMS7.DTO.Web.OutboundInfo;
using SCM.WMS7.EnumsAndConstants;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Menu;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {

        #region 单据备货


        /// <summary>
        /// 自动备货
        /// </summary>
        /// <param name="shippingorderid">出库单号</param>
        /// <param name="lineids">备货明细行ID</param>
        public string DetailAutoStockup(string shippingorderid, string lineids, WHConfigQueryDTO wh = null)
        {

            // wh goes in by ref, and every service below is resolved from this one container, so
            // they all work against the same warehouse setup.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var repository = unity.Resolve<CrudRepositoryBase>();
            var orderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            var orderDetailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            unity.Resolve<OutboundCommonMethod>();
            unity.Resolve<UnitOfWork<scmwmsContext>>();
            var outboundService = unity.Resolve<OutboundFunction>();
            var interceptionManager = unity.Resolve<IOrderInterceptionManager>();
            var outboundProcessdata = unity.Resolve<IOutboundProcessDataProvide>();
            // The manager has to be set up for the outbound-order module and given the
            // process-data provider before Intercept runs; the provider gets its lines only just
            // before that call.
            interceptionManager.Init(SCM.WMS7.DTO.Enum.Module.OutboundOrder);
            interceptionManager.SetProvide(outboundProcessdata);

            List<SyncResult> backMsg = new List<SyncResult>();
            try
            {

                shipping_order entity = orderRepository.GetByID(shippingorderid);
                // A cancelled or closed order ends the call with a message and changes nothing.
                if (entity.ORDER_STATUS_SC == CommonStatus.Cancelled || entity.ORDER_STATUS_SC == CommonStatus.Closed)
                    return C.R("OutboundInfoService_000192");
                if (entity.IS_CANCEL == YesOrNo.YES)
                {
                    return C.R("Outbound_001227");
                }
                var shipTradePartner = repository.GetByID<shipping_trade_partner>(entity.SHIPPING_ORDER_ID);
                #region 判断出库单配送来源为非配送的时候货主不能存在需配送的设置
                // The customer check runs only when the trade partner has a customer. The test is
                // a substring match, so any OUTBOUND_CELUE containing "10" blocks stockup.
                if (!string.IsNullOrEmpty(shipTradePartner.CUSTOMER_ID))
                {
                    var customer = repository.GetByID<customer>(shipTradePartner.CUSTOMER_ID);
                    if (customer != null && !string.IsNullOrEmpty(customer.OUTBOUND_CELUE) && customer.OUTBOUND_CELUE.Contains("10"))
                        return C.R(string.Format(C.R("Outbound_001228"), entity.SHIPPING_ORDER_ID, shipTradePartner.CUSTOMER_ID));
                }
                #endregion
                #region  防呆检查
                //校验备货完成出库单状态
                try
                {
                    // Any exception from the Stockup-step status check ends the call and returns
                    // its message, so it never reaches the outer catch.
                    outboundService.CheckShippingOrderStatus(unity, entity.SHIPPING_ORDER_ID, SCM.WMS7.DTO.Enum.OrderOptionStep.Stockup);
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }

                #endregion
                var sysCodes = CommonMethod.GetSysCodeDictonary("OrderStatus", unity);

                // lineids is a comma-separated list of decimal line IDs, and empty entries are
                // dropped ("1,,3" gives 1 and 3). A non-numeric entry throws, and the outer catch
                // turns it into an order-level error.
                List<decimal> listKey = lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => decimal.Parse(s)).ToList();
                // Line IDs that don't belong to this order, or that sit on closed lines, are left
                // out without notice.
                var details = orderDetailRepository.GetByQuery(q => (q.SHIPPING_ORDER_ID == shippingorderid) && q.ORDER_STATUS_SC != CommonStatus.Closed && listKey.Contains(q.LINE_ID));
                // One BOM line among the chosen ones rejects the whole request.
                if (details.Any(a => !string.IsNullOrWhiteSpace(a.BOM_SKU)))
                {
                    return C.R("Outbound_001229");
                }
                // Intercept runs only when matching lines exist. An exception from it lands in the
                // outer catch.
                if (details.Count > 0)
                {
                    outboundProcessdata.SetProcessData(details);
                    interceptionManager.Intercept(shippingorderid);
                }
                // The summary goes into an instance field rather than a parameter, so other
                // members of this instance can see it during the run.
                _summaryStockupShippingOrderDetails = SummaryStockupShippingOrderDetails(repository, new List<string>() { shippingorderid }, details);
                #region 备货过程
                //获取所有关联物品ID

                var skus = details.Select(s => s.SKU_ID).Distinct().ToList();
                List<SaveDelegate> processHandles = new List<SaveDelegate>();
                List<object> objs = new List<object>();
                List<IAsyncResult> stockupTask = new List<IAsyncResult>();
                #region 依次对每个skuid的信息进行备货
                foreach (var item in skus)
                {
                    // The sort key is the string joined from order ID and line ID, so lines sort
                    // as text. "SO1"+"9" = "SO19" sorts before "SO1"+"10" = "SO110" when
                    // descending.
                    var skuDetails = details.Where(w => w.SKU_ID == item).OrderByDescending(o => o.SHIPPING_ORDER_ID + o.LINE_ID).ToList();
                    //定义对象
                    SaveDelegate pHandle = new SaveDelegate(SaveStockupInfo);
                    // Each objs entry is one SKU's list of lines and becomes one work item below.
                    objs.Add(skuDetails);
                    processHandles.Add(pHandle);
                }
                #endregion

                // The login user and session ID are read inside the lambda on each call and passed
                // to SaveStockupInfo with wh. All the SyncResults come back in one list.
                backMsg = objs.ThreadExecLimit<shipping_order_detail>().GetResult((item, index) => SaveStockupInfo(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh));
                // No results means no work was done. For example, an empty lineids gives no lines,
                // so no SKUs and an empty backMsg.
                if (backMsg.Count == 0)
                {
                    return C.R("OutboundInfoService_000189");
                }


                //写日志
                ShippingOrderOperationNew(shippingorderid, "OutboundInfoService_000140", string.Empty, "OutboundInfoService_000193", "SHIPPING_ORDER");

                // UpdateOrderStatus receives the per-line results. A non-empty return is added as
                // an order-level failure further down.
                var message = outboundService.UpdateOrderStatus(shippingorderid, SCM.WMS7.DTO.Enum.OrderOptionStep.Stockup, false, backMsg, wh);
                // The stockup message is sent in the background only when at least one line
                // succeeded. The order ID travels as the task argument and is converted back to a
                // string.
                if (backMsg.Any(n => n.IS_OK == YesOrNo.YES))
                {
                    Quantum.FrameWorkCore.TaskContextExtensions.RunAsync(new TaskContextWithWh(unity), (orderId, taskUnity) =>
                    {
                        SendOrderStockupedMessage(taskUnity, Convert.ToString(orderId));
                    }, shippingorderid);
                }

                #endregion


                if (!string.IsNullOrEmpty(message))
                {
                    // An empty DATA_LINE_ID marks the entry as order-level, so the split below
                    // files it with the order errors.
                    backMsg.Add(new SyncResult() { WH_ID = "", DATA_ID = shippingorderid, DATA_LINE_ID = "", IS_OK = YesOrNo.NO, ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + message });
                }
            }
            catch (Exception ex)
            {
                backMsg.Add(new SyncResult() { WH_ID = "", DATA_ID = shippingorderid, DATA_LINE_ID = "", IS_OK = YesOrNo.NO, ERROR_MSG = C.R("OutboundInfoService_000194") + ex.Message });

            }

            // Failures are split into line-level ones (with a line ID) and order-level ones
            // (without).
            var resultAfter = backMsg.Where(w => w.IS_OK == YesOrNo.NO && w.DATA_LINE_ID != "").ToList();
            var resultAfterDetail = backMsg.Where(w => w.IS_OK == YesOrNo.NO && w.DATA_LINE_ID == "").ToList();
            if (resultAfter.Count > 0)
            {
                var success = backMsg.Where(w => w.IS_OK == YesOrNo.YES && w.DATA_LINE_ID != "").ToList();
                string returnMsg = string.Empty;
                if (success.Any())
                {
                    returnMsg = returnMsg + "部分备货成功,明细行号" + string.Join(",", success.Select(x => x.DATA_LINE_ID).ToList());
                }
                returnMsg = returnMsg + "明细行号:[" + string.Join(",", resultAfter.Select(x => x.DATA_LINE_ID).ToList()) + "]备货失败";

                return returnMsg;
            }
            else
            {
                // With no line failures, the order-level errors are joined with ";". An empty
                // string means everything succeeded.
                if (resultAfterDetail.Count > 0)
                {
                    return string.Join(";", resultAfterDetail.Select(s => s.ERROR_MSG).ToArray());
                }
                else
                {
                    return "";
                }

            }
        }

        /// <summary>
        /// 检测多物品备货
        /// </summary>
        private void CheckMathCaseStockup(shipping_order_detail detail, v_shipping_detail_list nowDetailViewData, List<bom_detail> BomDetails, List<lpn_bom> LpnBomDatas, List<shipping_order_detail> nowMethodDetails, shipping_stockup_detail nowMainstockupDetail, ref decimal nowStockupQty)
        {
            var allMainDetails = new List<shipping_order_detail>();
            // The line's BOM must have a main component in BomDetails, or a BusinessException
            // naming the BOM is thrown.
            if (!BomDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.IS_MAIN_CONPONENT == YesOrNo.YES))
            {
                throw new BusinessException(detail.BOM_SKU + C.R("BOM_NOT_MAIN_CONPONENT"));

            }


            var isMainDetail = BomDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.IS_MAIN_CONPONENT == YesOrNo.YES && a.COMPONENT_SKU_ID == detail.SKU_ID);
            // First throws InvalidOperationException when the line's SKU is not a component of its
            // BOM.
            var nowBomDetail = BomDetails.First(a => a.BOM_ID == detail.BOM_SKU && a.COMPONENT_SKU_ID == detail.SKU_ID);
            //备货物品当前是主件,则获取可用的 LPN-BOM 数量  这里获取一下LPN-BOM表的数据
            if (isMainDetail)
            {

                // Free sets per LPN-BOM = floor(COMPLETE − ALLOCATED − STOCKUP), with nulls
                // counted as 0. Values 10, 3 and 2.5 give floor(4.5) = 4. Only LPN-BOMs with at
                // least one free set are kept.
                var availableLpnList = LpnBomDatas.Where(w => w.BOM_ID == detail.BOM_SKU && Math.Floor(w.COMPLETE_SET_QTY.GetValueOrDefault() - w.ALLOCATED_SET_QTY.GetValueOrDefault() - w.STOCKUP_SET_QTY.GetValueOrDefault()) > 0);

                //备货LPN不为空时，过滤指定LPN
                if (!CommonMethod.CheckIsNull(nowDetailViewData.LPN_ID))
                    availableLpnList = availableLpnList.Where(w => w.LPN_ID == nowDetailViewData.LPN_ID).ToList();
                //获取可用LPN_BOM的数据信息
                var lpnBomDict = availableLpnList
                   .Where(w => Math.Floor(w.COMPLETE_SET_QTY.GetValueOrDefault() - w.ALLOCATED_SET_QTY.GetValueOrDefault() - w.STOCKUP_SET_QTY.GetValueOrDefault()) > 0).ToDictionary(k => k, v => Math.Floor(v.COMPLETE_SET_QTY.GetValueOrDefault() - v.ALLOCATED_SET_QTY.GetValueOrDefault() - v.STOCKUP_SET_QTY.GetValueOrDefault()));
                //获取所有可用LPN_BOM的数量
                decimal sumLpnBomQty = lpnBomDict.Values.Sum();
                //初始化未使用LPN_BOM集合
                var nowUnusedLpnBomList = new List<SCM.WMS7.Model.Models.lpn_bom>(availableLpnList);

                //总备货数量小于所有可用LPN_BOM数量
                if (nowStockupQty < sumLpnBomQty * nowBomDetail.BOM_QTY)
                {
                    //组合出所有可用LPN_BOM的最小数量总和 5 7 9 11 这里是按照货物的 最小箱数 来进行备货的
                    var minLpnBomQty = CommonMethod.CombinationSumMinLength(lpnBomDict.Values.ToArray(), Math.Ceiling(nowStockupQty / nowBomDetail.BOM_QTY));
                    //判断可用LPN-BOM与备货数量差值如果为0则不创建备货任务
                    var usedLpnBomList = new List<SCM.WMS7.Model.Models.lpn_bom>();
                    // This runs only when the request is smaller than the total free component
                    // quantity. The target is ceil(qty / BOM_QTY) sets, so a qty of 14 with
                    // BOM_QTY 2 asks for 7. Each returned value is matched back to an LPN-BOM
                    // whose free count is exactly that value, and First throws if none matches.
                    foreach (var item in minLpnBomQty)
                    {
                        // Picks the first LPN-BOM not yet chosen whose free set count equals the
                        // chosen value.
                        var lpnBom = lpnBomDict.First(w => w.Value == item && !usedLpnBomList.Contains(w.Key)).Key;
                        // Tracking the LPN-BOMs already used means that a value returned twice
                        // picks two different LPN-BOMs.
                        usedLpnBomList.Add(lpnBom);
                        //每找出一个，移除未使用LPN_BOM中该项
                        nowUnusedLpnBomList.Remove(lpnBom);
                    }
                    //如果没有原先未使用LPN_BOM与已找出可用LPN_BOM的差集，则不会生成任何备货任务
                    if (usedLpnBomList.Any())
                    {
                        // When a selection was made, only the chosen LPN-BOMs are used and their
                        // free sets are summed again. Otherwise every available one stays.
                        availableLpnList = usedLpnBomList;
                        sumLpnBomQty = availableLpnList.Sum(s => Math.Floor(s.COMPLETE_SET_QTY.GetValueOrDefault() - s.ALLOCATED_SET_QTY.GetValueOrDefault() - s.STOCKUP_SET_QTY.GetValueOrDefault()));
                    }
                }

                // The LPN_ID written here is the comma-joined set of distinct, non-empty LPN IDs
                // still in use. It is written onto the view object the caller passed in.
                nowDetailViewData.LPN_ID = string.Join(",", availableLpnList.Select(s => s.LPN_ID).Distinct().Where(w => !CommonMethod.CheckIsNull(w)).ToArray());
                // The quantity is capped at free sets × BOM_QTY. With 4 sets and BOM_QTY 3, a
                // request of 20 becomes 12.
                nowStockupQty = nowStockupQty >= (sumLpnBomQty * nowBomDetail.BOM_QTY) ? (sumLpnBomQty * nowBomDetail.BOM_QTY) : nowStockupQty;
                // With no free LPN-BOM the sum is 0, the quantity becomes 0, and this throws.
                if (nowStockupQty == 0)
                {
                    throw new BusinessException(C.R("NOT_CAN_STOCKUP_MATCHING_INFORMATION"));
                }

            }
            else
            {
                // A non-main component takes its limit from the main component's line in the same
                // BOM. First throws when that line is not in nowMethodDetails.
                var mainBomDetail = BomDetails.First(a => a.BOM_ID == detail.BOM_SKU && a.IS_MAIN_CONPONENT == YesOrNo.YES);
                var detailByNowLine = nowMethodDetails.First(w => w.BOM_SKU == detail.BOM_SKU && w.SKU_ID == mainBomDetail.COMPONENT_SKU_ID);
                decimal? nowLpnBomStockupQty = (detailByNowLine.STOCKUP_QTY / mainBomDetail.BOM_QTY);
                decimal? nowLpnBomNeedQty = (detail.STOCKUP_QTY / nowBomDetail.BOM_QTY);
                // Sets stocked on the main line = main STOCKUP_QTY / main BOM_QTY, and the diff is
                // (those sets − this line's sets) × this BOM_QTY. If the main line stocked 6 with
                // BOM_QTY 2 (3 sets) and this line has 2 with BOM_QTY 1 (2 sets), the diff is 1. A
                // null operand makes the diff 0.
                decimal nowLpnBomDiff = ((nowLpnBomStockupQty - nowLpnBomNeedQty) * nowBomDetail.BOM_QTY).GetValueOrDefault();
                // The cap applies only when the main line has stocked sets and the request is
                // larger than the diff. When the main line's quantity is null or 0, the request
                // stays as it is.
                nowStockupQty = (nowLpnBomStockupQty > 0 && nowStockupQty > nowLpnBomDiff) ? nowLpnBomDiff : nowStockupQty;
                if (nowStockupQty == 0)
                {
                    throw new BusinessException(C.R("NOT_CAN_STOCKUP_MATCHING_INFORMATION"));
                }
                // The rules, LPN, case and location come from the main line and its stockup
                // detail, so the component is stocked from the same place as the main component.
                nowDetailViewData.ALLOCATE_RULE_ID = detailByNowLine.ALLOCATE_RULE_ID;
                nowDetailViewData.ROTATION_RULE_ID = detailByNowLine.ROTATION_RULE_ID;
                nowDetailViewData.LPN_ID = nowMainstockupDetail.LPN_ID;
                nowDetailViewData.CASE_ID = nowMainstockupDetail.CASE_ID;
                nowDetailViewData.LOC = nowMainstockupDetail.LOC;
            }

        }
        #endregion


    }
}
