/*
 * Cancels allocation for a comma-separated batch of shipping orders. Each order is screened first,
 * and orders in a closed wave or failing the outbound status check are reported and skipped.
 * Allocated pick lines of the accepted orders are grouped by SKU and released in parallel through
 * SaveCancelAllocate. After that, one operation log is written per order and the unit of work is
 * committed. Picks released successfully go to ExecException on a background task, and
 * UpdateOrderStatus then recomputes the status of the accepted orders, with each outcome returned
 * as a SyncResult where IS_OK "N" marks a failure.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Message.DTO;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Basic;
using SCM.WMS7.DTO.Cloud;
using SCM.WMS7.DTO.CustomClass;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.VAS;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Language;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Rule;
using SCM.WMS7.Service.Common.Security;
using SCM.WMS7.Service.Common.Serialize;
using SCM.WMS7.Service.Common.Workbench;
using SCM.WMS7.Service.Cost;
using SCM.WMS7.Service.Cost.Account;
using SCM.WMS7.Service.Cost.OutboundBillCost;
using SCM.WMS7.Service.FTP;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Inventory.Process;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Pctool;
using SCM.WMS7.Service.Process;
using SCM.WMS7.Service.Reserve;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Warehouse;
using SCM.WMS7.Service.WMSIF;
using SCM.WMS7.Service.Workbench;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    #region 出库取消分配
    /// <summary>
    /// 出库取消分配
    /// </summary>
    public partial class OutboundInfoService : BaseService, SCM.WMS7.Service.IService.IOutboundInfoService
    {
        #region CancelAllocate
        /// <summary>
        /// 取消分配
        /// </summary>
        /// <param name="shippingorderids"></param>
        /// <param name="wh"></param>
        /// <param name="unity2"></param>
        /// <returns></returns>
        public List<SyncResult> CancelAllocate(string shippingorderids, WHConfigQueryDTO wh = null, IWmsWorkContext unity2 = null, ShippingOrderOptions options = null)
        {
            // A caller-supplied context is reused so that every repository and the unit of work
            // below share the caller's scope; otherwise a context is built from wh, which is
            // passed by ref and may be filled in by that call.
            IWmsWorkContext unity;
            if (unity2 == null)
            {
                unity = UnityTool.GetUnityContainer(ref wh);
            }
            else { unity = unity2; }
            // Empty entries are dropped, so "A,,B," yields A and B; a repeated id still loads its
            // order only once because the query below uses Contains.
            var listKey = shippingorderids.Split(new[] { ",", }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var shippingorderRepo = unity.Resolve<CrudRepository<shipping_order>>();
            var shippingpickdetailRepo = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            var shippingorderdetailRepo = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var waveRepo = unity.Resolve<CrudRepository<wave>>();
            var orderCommonMethod = unity.Resolve<OutboundCommonMethod>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var outboundFunction = unity.Resolve<OutboundFunction>();
            var crudRepo = unity.Resolve<CrudRepositoryBase>();


            var retsyncresult = new List<SyncResult>();
            try
            {

                List<string> orderlist = new List<string>();
                string allorderids = string.Empty;
                var orderotllst = shippingorderRepo.GetByQuery(q => listKey.Contains(q.SHIPPING_ORDER_ID), true);
                // Stores the wave id of each loaded order, keyed by order id, in an instance field
                // shared with the rest of the class; each call replaces it.
                shippingWaveIds = orderotllst.ToDictionary(t => t.SHIPPING_ORDER_ID, v => v.WAVE_ID);
                foreach (var shippingmodel in orderotllst)
                {
                    var wave = waveRepo.GetByID(shippingmodel.WAVE_ID);
                    // A closed wave blocks its order, and the failure is reported under the wave
                    // id rather than the order id.
                    if (wave != null && wave.WAVE_STATUS_SC == CommonStatus.Closed.ToString())
                    {
                        retsyncresult.Add(new SyncResult { WH_ID = "", DATA_ID = wave.WAVE_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000133") });

                        continue;
                    }
                    //需要判断，出库单是否已取消
                    if (shippingmodel.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || shippingmodel.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                    {
                        retsyncresult.Add(new SyncResult { WH_ID = "", DATA_ID = shippingmodel.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000142") });
                        continue;
                    }

                    try
                    {
                        List<shipping_process_list> process_lists = null;
                        // The process list is fetched only when the options ask for it; otherwise
                        // the status check receives null.
                        if (options != null && options.IsSearchShippingProcessList)
                        {
                            process_lists = crudRepo.GetByQuery<shipping_process_list>(p => p.ORDER_ID == shippingmodel.SHIPPING_ORDER_ID, true, true);
                        }
                        // The check rejects an order by throwing, and the catch below turns the
                        // exception message into that order's failure entry.
                        outboundFunction.CheckShippingOrderStatus(unity, shippingmodel.SHIPPING_ORDER_ID, OrderOptionStep.Allocate, true, true, process_lists, true);
                    }
                    catch (Exception ex)
                    {
                        retsyncresult.Add(new SyncResult { WH_ID = "", DATA_ID = shippingmodel.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                        continue;
                    }

                    orderlist.Add(shippingmodel.SHIPPING_ORDER_ID);
                    // Builds "A,B," with a trailing comma, which is trimmed before the status
                    // update at the end.
                    allorderids += shippingmodel.SHIPPING_ORDER_ID + ",";
                }



                #region MyRegion
                if (orderlist.Count > 0)
                {
                    // Only lines that still hold allocated quantity are loaded, since a line with
                    // none has nothing to release.
                    var picklist = shippingpickdetailRepo.GetByQuery(q => orderlist.Contains(q.SHIPPING_ORDER_ID) && q.ALLOCATED_QTY > 0, true);


                    var sub_skuids = picklist.Select(s => s.SKU_ID).Distinct().ToList();
                    List<SaveDelegate> saveDelegates = new List<SaveDelegate>();
                    var ParamUwows = new List<object>();
                    foreach (var item in sub_skuids)
                    {
                        // All lines of one SKU go into a single work item, ordered by the
                        // concatenated order id and line id. For example, SKU X on orders A and B
                        // is processed as one list in order A then B.
                        List<shipping_pick_detail> sublist = picklist.Where(w => w.SKU_ID == item).OrderBy(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID).ToList();

                        SaveDelegate saveDelegate = new SaveDelegate(this.SaveCancelAllocate);
                        ParamUwows.Add(sublist);
                        saveDelegates.Add(saveDelegate);
                    }

                    // Each list is handed to SaveCancelAllocate together with the login user, the
                    // session id and wh. The per-item results become the returned list.
                    retsyncresult = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<shipping_pick_detail>(ParamUwows, true, 0), (param, index) => SaveCancelAllocate(param, Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser(), Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(), wh), null);

                    #endregion


                    foreach (var orderid in orderlist)
                    {
                        // Writes an operation log for each accepted order under the given resource
                        // keys, through the shared context and unit of work.
                        orderCommonMethod.ShippingOrderOperationNew(orderid, string.Empty, "OutboundInfoService_000143", string.Empty, "OutboundInfoService_000144",
                          unity, uow);
                    }

                    // Commits the pending log writes together with anything else tracked by this
                    // unit of work.
                    uow.Commit(true);
                    if (retsyncresult.Any(x => x.IS_OK == "Y"))
                    {
                        // Only pick lines matched to successful results are passed on, and the
                        // follow-up runs asynchronously on a context for the same warehouse.
                        var successPickDetails = GetSuccessPickDetails(picklist, retsyncresult);
                        TaskContextExtensions.RunAsync(new TaskContextWithWh(unity), context =>
                        {
                            ExecException(successPickDetails);
                        });
                    }

                }
                // An empty result means nothing was screened or released, so a single failure is
                // reported against the whole input string.
                if (retsyncresult.Count == 0)
                {
                    retsyncresult.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000145") });
                    return retsyncresult;
                }
                // When no order passed screening, only the screening failures are returned and no
                // status update is attempted.
                if (allorderids.Length == 0)
                {
                    return retsyncresult;
                }
                // The status update receives the accepted ids with the trailing comma removed,
                // together with the current results; a non-empty return string is its error
                // message.
                var result = outboundFunction.UpdateOrderStatus(allorderids.Substring(0, allorderids.Length - 1), OrderOptionStep.Allocate, true, retsyncresult, wh, null, options);
                if (!string.IsNullOrEmpty(result))
                {
                    retsyncresult.Add(new SyncResult() { WH_ID = "", DATA_ID = shippingorderids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + result });
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception adds one failure covering the whole batch, and the
                // entries gathered up to that point are kept in the returned list.
                retsyncresult.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message });
                return retsyncresult;
            }
            return retsyncresult;
        }
        #endregion

        /// <summary>
        /// Records the "exception" of picks whose cancel-allocate release succeeded. What that record is (its
        /// table, columns or target) is shown nowhere in the tree.
        /// </summary>
        private void ExecException(List<shipping_pick_detail> successPickDetails)
        {
            throw new NotSupportedException("OutboundInfoService.ExecException is not in this tree.");
        }
    }
    #endregion
}
