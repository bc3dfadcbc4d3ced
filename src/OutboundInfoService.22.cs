/*
 * Allocates stock to selected lines of one shipping order and returns a single message string,
 * empty when nothing failed. DetailAutoAllocate loads the order and refuses it on an owner
 * ship-date setting, a customer strategy, a cancelled or closed status, or a failed status check.
 * It then groups the lines by SKU and runs each group through SaveAllocateInfo under a
 * thread-limited task runner, collecting SyncResult entries. Afterwards it updates the order
 * status, sends an allocated message if any line succeeded, records the operation and folds the
 * results into one message. The SaveAllocateInfo overloads set the caller's login user and pass
 * distinct order and line ids to Allocate.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Data;
using System.Linq;
using System.Transactions;
using System.Xml.Serialization;
using System.Linq.Expressions;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.Service;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;

using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common.Processor;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库Service
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 明细自动分配
        /// </summary>
        /// <param name="shippingorderid">单据id</param>
        /// <param name="lineids">明细id集合</param>
        public string DetailAutoAllocate(string shippingorderid, string lineids, WHConfigQueryDTO wh = null)
        {

            #region  获取单据相关信息
            // GetUnityContainer takes wh by ref, so wh may be filled in here; that value is passed
            // on to the workers and the status updates.
            var unitySetting = UnityTool.GetUnityContainer(ref wh);
            var orderService = unitySetting.Resolve<CrudRepository<shipping_order>>();
            var repositoryOrderPartner = unitySetting.Resolve<CrudRepository<shipping_trade_partner>>();
            var repositoryCustomer = unitySetting.Resolve<CrudRepository<customer>>();
            var repositoryOrderDetail = unitySetting.Resolve<CrudRepository<shipping_order_detail>>();
            var commonService = unitySetting.Resolve<OutboundCommonMethod>();
            var unitOfWork = unitySetting.Resolve<UnitOfWork<scmwmsContext>>();
            var function = unitySetting.Resolve<OutboundFunction>();

            // Declared outside the try so the catch can add an order-level error and the summary
            // after it still runs.
            List<SyncResult> returnlist = new List<SyncResult>();
            #endregion

            try
            {
                #region  过滤掉不符合条件的
                var order = orderService.GetByID(shippingorderid);
                // When owner setting SYS-10044 is "Y", an order whose requested ship date is
                // before today is refused, comparing dates only: requested yesterday at 23:00 and
                // allocated today at 00:10 is refused.
                var ownerSetting = CacheMethod.GetSetting("SYS-10044", order.OWNER_ID,unitySetting);
                if (ownerSetting != null && ownerSetting.VALUE == "Y" &&
                    order.REQUEST_SHIP_DATE != null && order.REQUEST_SHIP_DATE != default(DateTime) && DateTime.Parse(DateTime.Now.ToShortDateString()) > DateTime.Parse(order.REQUEST_SHIP_DATE.Value.ToShortDateString()))
                {
                    return C.R("OutboundInfoService_000114");
                }
                // A customer whose OUTBOUND_CELUE contains "20" as a substring blocks auto
                // allocation for this order.
                var partner = repositoryOrderPartner.GetByID(order.SHIPPING_ORDER_ID);
                if (!string.IsNullOrEmpty(partner.CUSTOMER_ID))
                {
                    var customer = repositoryCustomer.GetByID(partner.CUSTOMER_ID);
                    if (customer != null && !string.IsNullOrEmpty(customer.OUTBOUND_CELUE) && customer.OUTBOUND_CELUE.Contains("20"))
                    {
                        return C.R("出库订单" + order.SHIPPING_ORDER_ID + ",【" + partner.CUSTOMER_ID + "】客户出库策略设置不允许自动分配");
                    }
                }
                if (order.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || order.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                {
                    return C.R("OutboundInfoService_000138");
                }

                if (order.IS_CANCEL == "Y") return C.R("订单已取消,不能分配");
                try
                {
                    // A failed check is signalled by an exception, whose message is returned
                    // directly rather than reaching the outer catch.
                    function.CheckShippingOrderStatus(unitySetting, order.SHIPPING_ORDER_ID, OrderOptionStep.Allocate, false, true, null, true, null, null, true);

                }
                catch (Exception ex)
                {
                    return ex.Message;
                }


                var orderStatusList = CommonMethod.GetSysCodeDictonary("OrderStatus", unitySetting);

                // lineids is a comma-separated list of decimals with empty entries dropped, so
                // "3,,5" gives [3, 5]; a non-numeric entry throws and ends in the outer catch.
                var listKey = lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => decimal.Parse(s)).ToList();
                #endregion
   
                // Only lines of this order that are not Closed and are listed in lineids take
                // part.
                var dtl = repositoryOrderDetail.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid&&q.ORDER_STATUS_SC!=CommonStatus.Closed&& listKey.Contains(q.LINE_ID));

                List<string> skulist = dtl.Select(s => s.SKU_ID).Distinct().ToList();


                List<SaveDelegate> savedelelist = new List<SaveDelegate>();
                List<object> param = new List<object>();
                List<IAsyncResult> resultlist = new List<IAsyncResult>();
                foreach (var item in skulist)
                {
                    var temp_list = dtl.Where(w => w.SKU_ID == item).OrderBy(o => o.SHIPPING_ORDER_ID + o.LINE_ID.ToString()).ToList();
                    SaveDelegate savedele = SaveAllocateInfo;
                    param.Add(temp_list);
                    savedelelist.Add(savedele);
                }
                // Each SKU group in param is handed to SaveAllocateInfo with the current user and
                // session, and the runner returns the combined SyncResult list; an empty list
                // means nothing was processed.
                returnlist = MultiTaskFactory.GetResult(CommonMethod.ThreadExecLimit<shipping_order_detail>(param, true), (item, index) => SaveAllocateInfo(item, Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser(), Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(),wh));
                if (returnlist.Count == 0)
                    return C.R("OutboundInfoService_000135");

                // UpdateOrderStatus returns an error text, empty on success; on failure it is
                // tried once more below, and a second failure adds an order-level error with an
                // empty DATA_LINE_ID.
                var error = function.UpdateOrderStatus(shippingorderid, OrderOptionStep.Allocate, false, returnlist, wh);

                if (returnlist.Any(n => n.IS_OK == "Y"))
                {
                    // Runs in the background on a warehouse-bound container without being awaited,
                    // and only when at least one result is OK.
                    new TaskContextWithWh(unitySetting).RunAsync(
                        (orderId, taskUnity) => SendOrderAllocatedMessage(taskUnity, Convert.ToString(orderId)),
                        shippingorderid);
                }
                if (!string.IsNullOrEmpty(error))
                {
                    error = function.UpdateOrderStatus(shippingorderid, OrderOptionStep.Allocate, false, returnlist, wh);
                    if (!string.IsNullOrEmpty(error))
                    {
                        returnlist.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + error });
                    }
                }

                var lindIdsArray = dtl.Select(x => x.LINE_ID);
                // The line ids are joined with commas and the status error, if any, is appended to
                // the recorded text.
                ShippingOrderOperationNew(shippingorderid, "OutboundInfoService_000140", string.Join(",", lindIdsArray.ToArray()) + "{1},{2}" + error, "VAS_001310,OutboundInfoService_000139", "SHIPPING_ORDER");

            }
            catch (Exception e)
            {
                // Any exception in the steps above becomes an order-level result and is logged, so
                // the caller receives a message rather than an exception.
                returnlist.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000274") + ":" + e.Message });
                LogEx.LogError(e);
            }

            // Results carrying a line id are line errors; those with an empty line id are
            // order-level (system) errors.
            var lineErrors = returnlist.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();
            var systemErrors = returnlist.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID == "").ToList();

            // Line errors take precedence in the returned text; otherwise system errors are joined
            // with ";", and "" means no errors at all.
            if (lineErrors.Count > 0)
            {
                var okCount = returnlist.Where(w => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList();
                // Arguments are results processed excluding system errors, line successes, line
                // failures and the first line error: 5 results with 1 system error, 3 OK and 1
                // failed line give 4, 3, 1.
                var msg = string.Format(C.R("OutboundInfoService_000141"), returnlist.Count - systemErrors.Count, okCount.Count, lineErrors.Count, lineErrors[0].ERROR_MSG);

                if (lineErrors != null && lineErrors.Count > 0)
                    msg += ";" + string.Join(",", lineErrors.Select(p => p.ERROR_MSG).ToList());
                if (lineErrors != null && lineErrors.Count > 0)
                    msg += ";" + string.Join(",", lineErrors.Select(p => p.ERROR_MSG).ToList());
                return msg;
            }
            else if (systemErrors.Count > 0)
                return string.Join(";", systemErrors.Select(s => s.ERROR_MSG).ToArray());
            else return "";
        }


        /// <summary>
        /// 保存分配信息
        /// </summary>
        public List<SyncResult> SaveAllocateInfo(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null)
        {
            // Forwards with no summary order ids.
            return SaveAllocateInfo(obj, loginUser, userssid, null,wh);
        }

        /// <summary>
        /// 保存分配结果信息: allocates the given order lines (obj is a List&lt;shipping_order_detail&gt;)
        /// under the caller's user, through Allocate(orderIds, lineIds, wh), which allocates them
        /// order by order in scopes of their own. summaryOrderIds (orders allocated by SKU summary
        /// in a wave) is not given by any caller here (null).
        /// </summary>
        public List<SyncResult> SaveAllocateInfo(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, List<string> summaryOrderIds, WHConfigQueryDTO wh = null)
        {
            // Sets the logical login user so the allocation below runs as the caller, even when
            // invoked from a worker thread.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // obj must be a List<shipping_order_detail>; any other type throws
            // InvalidCastException here.
            var details = (List<shipping_order_detail>)obj;
            if (wh == null)
            {
                // Without a warehouse config, it is taken from the default container.
                wh = CommonMethod.GetWh(UnityTool.GetUnityContainer());
            }
            return Allocate(details.Select(d => d.SHIPPING_ORDER_ID).Distinct().ToList(), details.Select(d => d.LINE_ID).Distinct().ToList(), wh);
        }

        /// <summary>
        /// 按货品分配: allocates one group of order lines (a List&lt;shipping_order_detail&gt; of one SKU)
        /// under the current user, as SaveAllocateInfo.
        /// </summary>
        private List<SyncResult> AllocateSKU(object details, WHConfigQueryDTO wh)
        {
            // User and session are read when this method is called and passed on with the group.
            return SaveAllocateInfo(details, Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser(), Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(), wh);
        }
    }
}
