/*
 * Cancels picking (stockup) records for shipping order lines and looks up stockup records by wave.
 * DeleteStockup loads the stockup rows for one order's lines, groups them by SKU and hands each
 * group to SaveCancelStockup through a thread-limited task runner. It then asks OutboundFunction
 * to update the order status for the stockup step, using all collected results. SaveCancelStockup
 * preloads the order lines and BOM rows once, then cancels each record in its own child scope and
 * transaction, so a failure rolls back only that record and is reported as an "N" result.
 * GetStockupDetailListByWaveId maps wave IDs to order IDs and filters stockup rows by target LPN.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.RoleManage.DTO;
using Autofac;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.UI;
using RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.HeightLevelModel;
using SCM.WMS7.Model.BaseValueModel;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.HeightLevel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service {
    public partial class OutboundInfoService : BaseService, IOutboundInfoService {

        #region 使用货主库存 预分配 只作用于admin出库单头

        #region 取消拣货
        /// <summary>
        /// The parameter is typed as object so it can be passed through the generic task runner in
        /// DeleteStockup; callers pass a List of shipping_stockup_detail holding one SKU's rows.
        /// </summary>
        public List<SyncResult> SaveCancelStockup(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null) {
            var syncResult = new List<SyncResult>();
            var shippingOrderStockups = obj as List<shipping_stockup_detail>;
            // This method runs as a task from DeleteStockup, so the passed user and session are
            // set on the current logical context before any repository work.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var orderIDlist = shippingOrderStockups.Select(s => s.SHIPPING_ORDER_ID).ToList();

            var botlist = new List<bom_detail>();
            var lineoutboundlist = new List<shipping_order_detail>();
            // This shared scope is used only to preload order lines and BOM rows for every record;
            // the cancellations below each use a fresh scope.
            using (var childScope = UnityTool.GetCreateChildContainer(ref wh)) {
                var repBase = childScope.Resolve<CrudRepositoryBase>();

                var lineids = shippingOrderStockups.Select(s => s.ORDER_LINE_ID).Distinct().ToList();


                // Order IDs and line IDs are filtered independently, so lines from one order with
                // another order's line IDs can be loaded too; the exact pair is matched later when
                // each record is processed.
                lineoutboundlist = repBase.GetByQueryAsync<shipping_order_detail>(q => orderIDlist.Contains(q.SHIPPING_ORDER_ID) && lineids.Contains(q.LINE_ID)).Result;
                // Only lines with a non-blank BOM_SKU add IDs, so botlist is empty when no line
                // carries a BOM.
                var botids = lineoutboundlist.Where(w => !string.IsNullOrWhiteSpace(w.BOM_SKU)).Select(s => s.BOM_SKU).Distinct().ToList();
                botlist = repBase.GetByQueryAsync<bom_detail>(q => botids.Contains(q.BOM_ID)).Result;

            }
            foreach (shipping_stockup_detail item in shippingOrderStockups) {
                // A new scope per record gives each cancellation its own work context, unit of
                // work and transaction.
                using (var childScope = UnityTool.GetCreateChildContainer(ref wh)) {

                    var workContext = childScope.WorkContext as IWmsWorkContext;
                    var cancelfunction = workContext.Resolve<OutboundFunction>();
                    var repBase = workContext.Resolve<CrudRepositoryBase>();
                    var unitofWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
                    var unitOfWorkWrap = workContext.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                    var tx = unitofWork.DataContext.Database.BeginTransaction();
                    try {
                        var cancelResult = cancelfunction.ExecuteCancelStockup(workContext, unitofWork, item, loginUser.UserID);

                        // First throws when no preloaded line matches this record's order and
                        // line; the catch turns that into an "N" result for this record only.
                        var outboundline = lineoutboundlist.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == item.ORDER_LINE_ID);
                        UpdateStockupBomInfo(outboundline, botlist, true, nowStcokupDetails: new List<shipping_stockup_detail>() { item}, repo: repBase);

                        // The wrapped unit of work is committed before the database transaction,
                        // so its pending changes are written inside tx and then made permanent
                        // together.
                        unitOfWorkWrap.Commit();
                        tx.Commit();
                        syncResult.Add(cancelResult);
                    }
                    catch (Exception ex) {
                        // Rolls back both the cancellation and the BOM update for this record;
                        // records committed earlier in the loop stay committed.
                        tx.Rollback();
                        syncResult.Add(new SyncResult() {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.SHIPPING_ORDER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = $"{item.SHIPPING_ORDER_ID},{item.ORDER_LINE_ID.ToString()},{C.R("OutboundInfoService_000081")}:{ex.Message}"
                        });
                    }
                    finally {
                        tx.Dispose();
                    }
                }
            }
            return syncResult;


        }

        // 删除工单对应的拣货明细
        public List<SyncResult> DeleteStockup(string shippingorderid, string lineids, WHConfigQueryDTO wh = null) {
            var syncResult = new List<SyncResult>();
            var container = UnityTool.GetUnityContainer(ref wh);
            // Empty entries are dropped, so "1,,3" gives [1, 3]; this parse sits before the try,
            // so a non-numeric entry throws to the caller instead of becoming a result row.
            var listKey = lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => decimal.Parse(s)).ToList();
            var silireps = container.Resolve<CrudRepository<shipping_stockup_detail>>();
            var toolsservice = container.Resolve<OutboundCommonMethod>();
            var unitofwork = container.Resolve<UnitOfWork<scmwmsContext>>();
            var outboundfuncion = container.Resolve<OutboundFunction>();
            try {
                var silis = silireps.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid && listKey.Contains(q.LINE_ID));

                var skus = silis.Select(s => s.SKU_ID).Distinct().ToList();
                var warklist = new List<SaveDelegate>();
                var paramasAll = new List<object>();
                var reulstWaitAll = new List<IAsyncResult>();
                foreach (var item in skus) {
                    var giveAwayOrderSIDetailListModel = silis.Where(w => w.SKU_ID == item).OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID.ToString()).ToList();
                    var mdelegate = new SaveDelegate(SaveCancelStockup);
                    paramasAll.Add(giveAwayOrderSIDetailListModel);
                    warklist.Add(mdelegate);

                }

                // Each list in paramasAll is one SKU's rows and is cancelled by SaveCancelStockup;
                // the per-group result lists are merged into one list.
                syncResult = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<shipping_stockup_detail>(paramasAll, true, 0), (item, index) => {
                    return SaveCancelStockup(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
                }, default);
                // With no matching stockup rows there are no groups, so the result list is empty,
                // a single failure is returned and the order status is left unchanged.
                if (syncResult.Count == 0) {
                    syncResult.Add(new SyncResult() { WH_ID = "", DATA_ID = shippingorderid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000197") });
                    return syncResult;
                }

                // A non-empty return string means the status update failed; it is reported as an
                // extra "N" row while the per-record results are kept.
                var disUpdateResult = outboundfuncion.UpdateOrderStatus(shippingorderid, OrderOptionStep.Stockup, IsForward: true, syncResult, wh);

                if (!string.IsNullOrEmpty(disUpdateResult)) {
                    syncResult.Add(new SyncResult() { WH_ID = "", DATA_ID = shippingorderid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + disUpdateResult });
                }



            }
            catch (Exception ex) {
                // syncResult may already hold results from the task run, so this error row is
                // appended to them rather than replacing them.
                syncResult.Add(new SyncResult() { WH_ID = "", DATA_ID = shippingorderid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message });
            }
            return syncResult;
        }

        #endregion

        // eg:
        // waveIds=[a,b,c,d], lpnIds=[1,2,3,4], toLpnId=5
        //waveIds = [A001,A002]; order1=wave1,order2=wave2,order3=wave1,order4=wave3
        //filter condition: order.waveId in waveIds and wavedetail.orderId in [order1,order2,order3]
        // lpn in [1,2,3,4] or lpn == 5
        public List<shipping_stockup_detail> GetStockupDetailListByWaveId(List<string> waveids, List<string> lpnIds, string toLpnId, WHConfigQueryDTO wh = null) {
            var container = UnityTool.GetUnityContainer(ref wh);
            var waveDetailDB = container.Resolve<CrudRepository<wave_detail>>();
            var stockupDetailDB = container.Resolve<CrudRepository<shipping_stockup_detail>>();
            var result = new List<shipping_stockup_detail>();
            // An empty waveids list returns an empty result without querying.
            if (waveids.Count > 0) {
                // 查询admin出库单号
                var wdorderids = waveDetailDB.GetByIDs(s => s.WAVE_ID, waveids).Select(q => q.SHIPPING_ORDER_ID).Distinct().ToList();
                // All three inputs must be present even though the query uses an OR: with lpnIds =
                // [1, 2] and an empty toLpnId, the result is empty instead of the rows for LPN 1
                // and 2.
                if (wdorderids.Count > 0 && lpnIds.Count > 0 && !string.IsNullOrEmpty(toLpnId)) {
                    result = stockupDetailDB.GetByQuery(s => wdorderids.Contains(s.SHIPPING_ORDER_ID) && (lpnIds.Contains(s.TO_LPN_ID) || s.TO_LPN_ID == toLpnId));
                }
            }
            return result;
        }

            #region 多线程 lock
            #endregion
            #region 加锁处理
                #endregion
                #region 拼接
                #endregion

        #endregion
    }
}
