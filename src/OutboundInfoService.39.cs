/*
 * Handles picking for outbound shipping orders. DetailAutoPick checks the order's status, runs
 * order interception on each order's pick lines, and saves the lines as one batch per SKU. It then
 * updates the order status, calls the equipment and waybill steps, logs the operation, commits,
 * and sends pick messages, returning a summary string that is empty on success. UpdatePickBomInfo
 * moves whole BOM set counts on each LPN's lpn_bom rows between the allocated/stockup and picked
 * buckets, in a direction set by IsForward.
 */
#region  引用

using FluentFTP;
using Nest;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.BaseClass.Model;
using Quantum.Framework.Core.ExcelTool;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.Enums;
using Quantum.FrameWorkCore.CommonModels.Querying;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.Extensions;
using SCM.Contract.Message.Dtos.Push;
using SCM.Contract.Message.Enums;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Information;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.DTO.OutLib;
using SCM.WMS7.DTO.OutLib.Provide;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Equipment;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OutLib;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.CodeDom;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Web;
using static SCM.WMS7.Service.Common.Processor.ShippOrderResult;
using Module = SCM.WMS7.DTO.Enum.Module;

#endregion
namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// tms拣货
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public string DetailAutoPick(string shippingorderid, string pickids, string toloc = "",
            string tolpnid = "", string tocaseid = "", WHConfigQueryDTO wh = null)
        {
            // Collects results from every step; entries with an empty DATA_LINE_ID are order-level
            // errors, and the summary at the end separates them from per-line results.
            List<SyncResult> sr = new List<SyncResult>();
            // wh is passed by ref, so every later call receives whatever value it holds after this
            // call.
            var unity = UnityTool.GetUnityContainer(ref wh);
            // pickids is comma-separated and empty entries are dropped, so "a,,b" yields two keys.
            List<string> listKey = pickids.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries).ToList();
            var shipOrderRepo = unity.Resolve<CrudRepository<shipping_order>>();
            var shippOrderDetailRepo = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var shippPickDetailRepo = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            var shippingTradePartnerRepo = unity.Resolve<CrudRepository<shipping_trade_partner>>();
            OutboundCommonMethod commonMethod = unity.Resolve<OutboundCommonMethod>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            OutboundFunction outboundFunc = unity.Resolve<OutboundFunction>();
            //订单拦截
            var orderInterceptionManager = unity.Resolve<IOrderInterceptionManager>();
            var outboundProcessDataProvide = unity.Resolve<IOutboundProcessDataProvide>();
            // Init must run before SetProvide, and the provide's data is set for each order just
            // before Intercept reads it.
            orderInterceptionManager.Init(Module.Outbound);
            orderInterceptionManager.SetProvide(outboundProcessDataProvide);
            #region  业务
            try
            {
                try
                {
                    // If the status check throws, the method returns that message at once, before
                    // any pick line is read or saved.
                    outboundFunc.CheckShippingOrderStatus(unity, shippingorderid,
                        OrderOptionStep.Pick, false);
                }
                catch (Exception ex)
                {
                    sr.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = shippingorderid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                    // sr was empty before the entry above, so this returns the status-check
                    // message.
                    return sr.FirstOrDefault().ERROR_MSG;
                }

                // Only the requested pick lines that still have allocated quantity are processed.
                var shippPickDetail = shippPickDetailRepo.GetByQuery(q => listKey.Contains(q.PICK_ID) && q.ALLOCATED_QTY
                    > 0, true, false);
                // Interception runs once per order on that order's lines; if it throws, the outer
                // catch records the error and nothing is saved or committed.
                foreach (var item in shippPickDetail.GroupBy(n => n.SHIPPING_ORDER_ID))
                {
                    outboundProcessDataProvide.SetProcessData(item.ToList());
                    orderInterceptionManager.Intercept(item.Key);
                }

                // Each distinct SKU becomes one batch for the save step.
                var r = shippPickDetail.Select(s => s.SKU_ID).Distinct().ToList();
                List<SaveDelegate> act = new List<SaveDelegate>();
                List<object> objList = new List<object>();
                List<IAsyncResult> resultList = new List<IAsyncResult>();
                foreach (var item in r)
                {
                    // Sorts on the concatenated string, so "SO1"+"9" ("SO19") sorts ahead of
                    // "SO1"+"10" ("SO110").
                    var r1 = shippPickDetail.Where(w => w.SKU_ID == item)
                        .OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID.ToString()).ToList();
                    foreach (var item1 in r1)
                    {
                        // A non-empty argument overrides every line's target; an empty one keeps
                        // each line's own value.
                        item1.TO_LOC = !string.IsNullOrEmpty(toloc) ? toloc : item1.TO_LOC; //下架到的库位号
                        item1.TO_LPN_ID = !string.IsNullOrEmpty(tolpnid) ? tolpnid : item1.TO_LPN_ID; //下架放到的箱号
                        item1.TO_CASE_ID = !string.IsNullOrEmpty(tocaseid) ? tocaseid : item1.TO_CASE_ID; //下架放到的托盘
                    }

                    SaveDelegate saveDelegate = SavePickInfo;
                    // Each objList entry is one SKU's ordered list of pick lines.
                    objList.Add(r1);
                    act.Add(saveDelegate);
                }

                // Each batch is cast back to List<shipping_pick_detail> and saved with the current
                // login user and session id; the combined results replace sr.
                sr = MultiTaskFactory.GetResult(CommonMethod.ThreadExecLimit<shipping_pick_detail>(objList),
                    (s, i) => SavePickInfo((List<shipping_pick_detail>) s, Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser(), Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(), wh));

                #region 拣货成功,过账

                // shippingorderid may hold several comma-separated ids; these are used only to
                // load orders for the message step, while the other calls receive the raw string.
                List<string> shippingorderids =
                    shippingorderid.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries).ToList();
                var listshippOrders =
                    shipOrderRepo.GetByQuery(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID), true, false);

                // No results means no line was saved, such as when no pick id matched, so the
                // method returns before any status update or commit.
                if (sr.Count == 0)
                {
                    return C.R("OutboundInfoService_000151");
                }

                // A non-empty error adds an order-level entry, but the equipment, waybill, logging
                // and commit steps still run.
                string errInfo = outboundFunc.UpdateOrderStatus(shippingorderid, OrderOptionStep.Pick, false, sr, wh);

                if (!string.IsNullOrEmpty(errInfo))
                {
                    sr.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = shippingorderid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + errInfo
                    });
                }

                //调用播种墙
                outboundFunc.ExecuteEquipmentPick(shippingorderid, wh);
                // The whole shippingorderid string is passed as a single list item.
                PickBuildWayBillNO(new List<string>() {shippingorderid}, wh);
                //记录操作行为
                var detailIds = shippPickDetail.Select(x => x.ORDER_LINE_ID);
                // The order line ids are joined with commas and given "{1},{2}" placeholders, with
                // two resource keys passed alongside.
                commonMethod.ShippingOrderOperationNew(shippingorderid,
                    string.Empty,
                    "OutboundInfoService_000032",
                    string.Join(",", detailIds.ToArray()) + "{1},{2}",
                    "VAS_001310,OutboundInfoService_000153",
                    unity,
                    uow);
                // Commits only after the status update and operation log; messages are sent after
                // the commit.
                uow.Commit();
                #endregion

                var emp = UserContext.GetLoginUser();
                var text = UserContext.GetUserSessionID();
                ShippingPickSendMessage(listshippOrders, shippingorderids, wh, emp, text);
            }
            catch (Exception ex)
            {
                sr.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = shippingorderid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message
                });
            }

            #endregion

            // error holds failed line results; error1 holds order-level failures from status,
            // update or exceptions.
            var error = sr.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();
            var error1 = sr.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID == "").ToList();
            if (error.Count > 0)
            {
                var right = sr.Where(w => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList();
                // Example: 5 line results (3 Y, 2 N) plus 1 order error gives sr.Count 6, so the
                // arguments are 5, 3 and 2, followed by the line messages and then the order
                // messages, with no separator between the two groups.
                return string.Format(C.R("OutboundInfoService_000141"), sr.Count - error1.Count,
                    right.Count, error.Count, string.Join(";", (error.Select(s => s.ERROR_MSG)).ToArray()) +
                                              string.Join(";", (error1.Select(s => s.ERROR_MSG)).ToArray()));
            }

            if (error1.Count > 0)
            {
                // Only order-level failures occurred, so just their messages are returned.
                return string.Join(";", (error1.Select(s => s.ERROR_MSG)).ToArray());
            }

            // An empty string means every step succeeded.
            return "";
        }
        #region  新拣货实现

        /// <summary>
        /// 更新拣货单BOM值
        /// </summary>
        /// <param name="detail">拣货单</param>
        /// <param name="bomDetails">BOM明细</param>
        /// <param name="IsForward">是否正向操作</param>
        /// <param name="nowAllcoateDetails">本次处理的拣货明细</param>
        /// <param name="repo"></param>
        private void UpdatePickBomInfo(shipping_order_detail detail, List<bom_detail> bomDetails, bool IsForward,
            List<shipping_pick_detail> nowAllcoateDetails, CrudRepositoryBase repo)
        {
            // Lines that are not BOM lines leave lpn_bom untouched.
            if (string.IsNullOrWhiteSpace(detail.BOM_SKU))
            {
                return;
            }

            // Set counts change only when this line's SKU is a main component of its BOM.
            if (!bomDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.IS_MAIN_CONPONENT == "Y" &&
                                     a.COMPONENT_SKU_ID == detail.SKU_ID))
            {
                return;
            }

            // Matches on BOM and SKU alone; the check above ensures that at least one row exists.
            var bomDetail = bomDetails.First(f => f.BOM_ID == detail.BOM_SKU && f.COMPONENT_SKU_ID == detail.SKU_ID);
            // Lines without an LPN are ignored; per LPN this sums ALLOCATED_QTY when IsForward is
            // false and PICKED_QTY when it is true.
            var allocateGroup = nowAllcoateDetails.Where(w => !w.LPN_ID.CheckIsNull()).GroupBy(g => g.LPN_ID);
            var allocatedLpnIds = allocateGroup.ToDictionary(k => k.Key, v => v.Sum(s =>
                !IsForward ? s.ALLOCATED_QTY : s.PICKED_QTY));
            var boxIds = allocatedLpnIds.Keys.ToList();
            // Blocks on the async query; it returns only rows for the summed LPNs, so the
            // dictionary lookup below always finds the key.
            var lpnBoms = repo.GetByQueryAsync<lpn_bom>(q => boxIds.Contains(q.LPN_ID) && q.BOM_ID == detail.BOM_SKU)
               .Result;
            foreach (var bomInfo in lpnBoms)
            {
                // Example: 12 units on an LPN with BOM_QTY 4 gives 3 sets.
                var calcBomQty = allocatedLpnIds[bomInfo.LPN_ID] / bomDetail.BOM_QTY;
                if (!IsForward)
                {
                    // When IsForward is false, sets move out of allocated and stockup into picked,
                    // and each reduced count is floored at 0.
                    bomInfo.ALLOCATED_SET_QTY = bomInfo.ALLOCATED_SET_QTY - calcBomQty;
                    if (bomInfo.ALLOCATED_SET_QTY < 0) bomInfo.ALLOCATED_SET_QTY = 0;
                    bomInfo.STOCKUP_SET_QTY = bomInfo.STOCKUP_SET_QTY - calcBomQty;
                    if (bomInfo.STOCKUP_SET_QTY < 0) bomInfo.STOCKUP_SET_QTY = 0;
                    bomInfo.PICKED_SET_QTY = bomInfo.PICKED_SET_QTY + calcBomQty;
                }
                else
                {
                    // When IsForward is true, sets move back from picked into allocated and
                    // stockup, and picked is floored at 0.
                    bomInfo.ALLOCATED_SET_QTY = bomInfo.ALLOCATED_SET_QTY + calcBomQty;
                    bomInfo.STOCKUP_SET_QTY = bomInfo.STOCKUP_SET_QTY + calcBomQty;
                    bomInfo.PICKED_SET_QTY = bomInfo.PICKED_SET_QTY - calcBomQty;
                    if (bomInfo.PICKED_SET_QTY < 0) bomInfo.PICKED_SET_QTY = 0;
                }
            }
        }
        #endregion
    }
}
