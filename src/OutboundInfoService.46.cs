/*
 * Ships picked quantities for outbound orders and reports outcomes as SyncResult rows instead of
 * throwing. The first DetailShipping overload starts from an order id plus either order line ids
 * or pick ids. It builds its own work context and runs the cancel-intercept and status checks
 * first. The second overload takes pick ids and a caller-supplied context, and skips those checks.
 * Both group pick details by SKU, run SaveShippingInfo on each group through a multi-task runner,
 * update order status from the gathered rows, commit in a new connection, and only then send
 * shipping messages.
 */
using SCM.WMS7.DTO;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Tools;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mobile.Migration;
using SCM.WMS7.Service.Mobile.Outbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Strategy.AppealAfterVerification;
using SCM.WMS7.Service.Strategy.FixedScanCodeAction;
using SCM.WMS7.Service.Strategy.SeparateCollectionCancel;
using SCM.WMS7.Service.Strategy.SeparateCollectionConfirm;
using SCM.WMS7.Service.Strategy.ShortDeliverAction;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.VAS.BoxVas;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.Service.Tools.Author;
using Quantum.FrameWorkCore.WebUI;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Errors are appended as IS_OK "N" rows and any exception is caught below, so callers must
        /// inspect the returned rows rather than catch. wh is passed by ref to GetUnityContainer,
        /// so the value later handed to SaveShippingInfo and UpdateOrderStatus is whatever that
        /// call leaves in it.
        /// </summary>
        public List<SyncResult> DetailShipping(string shippingorderid, string lineids, string pickids, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> resultlist = new List<SyncResult>();

            var unity = UnityTool.GetUnityContainer(ref wh);
            var orderMaster = unity.Resolve<CrudRepository<shipping_order>>();
            var orderDetail = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var pickdetialRepo = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            var outCommonMethod = unity.Resolve<OutboundCommonMethod>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var bllFunction = unity.Resolve<OutboundFunction>();

            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();

            try
            {
                // Cancel-record interception runs before the status check with step name
                // "Shipping". An exception thrown here bypasses the inner catch and lands in the
                // outer one.
                bllFunction.InterceptOrderByCancelOrderRecord(unity, new List<string> { shippingorderid }, "Shipping", true);

                try
                {
                    //校验单据订单状态
                    bllFunction.CheckShippingOrderStatus(unity, shippingorderid, OrderOptionStep.Shipping);
                }
                catch (Exception ex)
                {
                    // A failed status check returns at once with a single failure row, after still
                    // sending the cancel-flag message. No pick details are read or saved in that
                    // case.
                    resultlist.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = shippingorderid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                    bllFunction.CancelFlagOrderSendPersonalMessage(unity, new List<string>() { shippingorderid });
                    return resultlist;
                }

                List<shipping_pick_detail> shippingPickDetails = new List<shipping_pick_detail>();
                // Line ids take precedence over pick ids when both are given. With neither, the
                // list stays empty, no batch runs and the no-results failure row below is added.
                if (!string.IsNullOrEmpty(lineids))
                {
                    // Line ids are parsed as decimals, so "3,5" selects ORDER_LINE_ID 3 and 5 of
                    // this order with PICKED_QTY above zero. A null ORDER_LINE_ID is compared as
                    // 0, and a non-numeric entry makes decimal.Parse throw into the outer catch.
                    // The SKU enable check receives only the first row's owner, or null when
                    // nothing matched.
                    var listKey = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
                    shippingPickDetails = pickdetialRepo.GetByQuery(q => q.SHIPPING_ORDER_ID==shippingorderid && listKey.Contains(q.ORDER_LINE_ID??0) && q.PICKED_QTY > 0);
                    bllFunction.CheckSkuEnableStatu(shippingPickDetails.Select(p => p.SKU_ID).ToList(), shippingPickDetails.FirstOrDefault()?.OWNER_ID, wh);
                }
                else if (!string.IsNullOrEmpty(pickids))
                {
                    var listKey = pickids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    // Pick ids are matched as strings and are not limited to shippingorderid. This
                    // branch does no SKU enable check.
                    shippingPickDetails = pickdetialRepo.GetByQuery(q => listKey.Contains(q.PICK_ID) && q.PICKED_QTY > 0);
                }

                var skuidList = shippingPickDetails.Select(s => s.SKU_ID).Distinct().ToList();
                List<SaveDelegate> SaveStrategies = new List<SaveDelegate>();
                var param = new List<object>();
                var ps = new List<IAsyncResult>();//线程队列
                foreach (var item in skuidList)
                {
                    var tempList = shippingPickDetails.Where(w => w.SKU_ID == item).OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID.ToString()).ToList();
                    SaveDelegate SaveStrategy = new SaveDelegate(SaveShippingInfo);
                    param.Add(tempList);
                    SaveStrategies.Add(SaveStrategy);
                }

                // ThreadExecLimit receives the per-SKU batches, and GetResult runs
                // SaveShippingInfo on each and collects the rows. The login user and session id
                // are read once above, so every batch uses the same ones.
                resultlist = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<shipping_pick_detail>(param), (ps, result) =>
                {
                    return SaveShippingInfo(ps, user, userssid, wh);
                });

                // No rows means nothing was saved, for example when no picked rows matched. The
                // failure row is added, but logging, status update and commit still follow.
                if (resultlist.Count == 0) resultlist.Add(new SyncResult() { WH_ID = "", DATA_ID = shippingorderid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000175") });

                var outLines = shippingPickDetails.Select(x => x.ORDER_LINE_ID).ToArray();
                ShippingOrderOperationNew(shippingorderid, "OutboundInfoService_000178", $"{string.Join(",", outLines)}{"{1},{2}"}", $"VAS_001310,OutboundInfoService_000179", "SHIPPING_ORDER");

                // The id string is split on commas here, so a comma-separated value loads every
                // listed master. The masters are read before the commit and passed to
                // ShippingSendMessage afterwards.
                var listShips = orderMaster.GetByQuery(q => shippingorderid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Contains(q.SHIPPING_ORDER_ID));
                //根据检验后发货状态修改订单状态
                var rest = bllFunction.UpdateOrderStatus(shippingorderid, OrderOptionStep.Shipping, false, resultlist, wh);
                // UpdateOrderStatus sets the order status from the gathered results. A non-empty
                // return is its error text and becomes a failure row without stopping the commit.
                if (!string.IsNullOrEmpty(rest))
                {
                    resultlist.Add(new SyncResult() { WH_ID = "", DATA_ID = shippingorderid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = $"{C.R("VAS_000273")},{C.R("VAS_000274")}:{rest}" });
                }

                ScopedTask.Run(unity => { unity.CommitInNewConnection(); });//提交前需要先完成前面所有的sql

                // Shipping messages go out only after the commit. The cancel-flag message and
                // SendMessage then run on the same context.
                ShippingSendMessage(listShips, shippingorderid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(), wh, user, userssid);

                bllFunction.CancelFlagOrderSendPersonalMessage(unity, new List<string>() { shippingorderid });
                SendMessage(unity);
            }
            catch (Exception ex)
            {
                // Any exception from the intercept onward becomes one failure row prefixed with
                // resource VAS_000274. Rows already gathered, including successful ones, stay in
                // the list.
                resultlist.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = shippingorderid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message
                });
            }
            return resultlist;
        }
        /// <summary>
        /// Works inside a caller-supplied context and resolves warehouse config from it. It does no
        /// cancel interception, status check or SKU enable check. For no matching picks or no
        /// results it throws BusinessException, which its own catch turns into a failure row keyed
        /// by the joined pick ids.
        /// </summary>
        public List<SyncResult> DetailShipping(List<string> pickids, IWmsWorkContext unity)
        {
            List<SyncResult> resultlist = new List<SyncResult>();

            var orderMaster = unity.Resolve<CrudRepository<shipping_order>>();
            var orderDetail = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var pickdetialRepo = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            var outCommonMethod = unity.Resolve<OutboundCommonMethod>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var bllFunction = unity.Resolve<OutboundFunction>();

            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();

            try
            {
                var wh = unity.Resolve<WHConfigQueryDTO>();
                List<shipping_pick_detail> PickDetailList = pickdetialRepo.GetByQuery(q => pickids.Contains(q.PICK_ID) && q.PICKED_QTY > 0);

                if (PickDetailList.Count == 0) throw new BusinessException(C.R("OutboundInfoService_000175"));

                var skuidList = PickDetailList.Select(s => s.SKU_ID).Distinct().ToList();
                List<SaveDelegate> SaveStrategies = new List<SaveDelegate>();
                var param = new List<object>();
                var ps = new List<IAsyncResult>();//线程队列
                foreach (var item in skuidList)
                {
                    // Same per-SKU batching and descending text sort as the other overload.
                    var tempList = PickDetailList.Where(w => w.SKU_ID == item).OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID.ToString()).ToList();
                    SaveDelegate SaveStrategy = new SaveDelegate(SaveShippingInfo);
                    param.Add(tempList);
                    SaveStrategies.Add(SaveStrategy);
                }

                resultlist = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<shipping_pick_detail>(param), (ps, result) =>
                {
                    return SaveShippingInfo(ps, user, userssid, wh);
                });
                if (resultlist.Count == 0) throw new BusinessException(C.R("OutboundInfoService_000175"));

                // Order ids come from the pick rows, so one call can span several orders. They are
                // joined with commas into the id given to UpdateOrderStatus, which is called here
                // without wh.
                var shippingorderids = PickDetailList.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();//出库单号
                var listShips = orderMaster.GetByQuery(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID));
                var shippingOrderId = string.Join(",", PickDetailList.Select(n => n.SHIPPING_ORDER_ID).Distinct());

                //根据检验后发货状态修改订单状态
                var rest = bllFunction.UpdateOrderStatus(shippingOrderId, OrderOptionStep.Shipping, false, resultlist);
                if (!string.IsNullOrEmpty(rest))
                {
                    resultlist.Add(new SyncResult() { WH_ID = "", DATA_ID = shippingOrderId, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = $"{C.R("VAS_000273")},{C.R("VAS_000274")}:{rest}" });
                }

                // This overload writes no operation log and sends no cancel-flag message; it
                // commits, then sends shipping messages.
                ScopedTask.Run(unity => { unity.CommitInNewConnection(); });//提交前需要先完成前面所有的sql

                ShippingSendMessage(listShips, shippingorderids, wh, user, userssid);
                SendMessage(unity);
            }
            catch (Exception ex)
            {
                resultlist.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = string.Join(",", pickids),
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message
                });
            }
            return resultlist;
        }

        /// <summary>
        /// Batch worker for both DetailShipping methods. It forwards to the five-argument overload
        /// with null as the last argument.
        /// </summary>
        public List<SyncResult> SaveShippingInfo(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null)
        {
            return SaveShippingInfo(obj, loginUser, userssid, wh, null);
        }
    }
}
