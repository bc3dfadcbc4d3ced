/*
 * Deletes outbound shipping orders after validation, and cancels picking for a batch of order
 * lines. The main DeleteShippingOrder overload checks each requested key against a set of rules:
 * order existence, source, status, started processes, OT inventory transactions and pick details.
 * Each key that fails a check is recorded and removed; passing orders get logged and have a full
 * converge location reset. DeleteShippingOrderCommand then removes each remaining order's rows in
 * its own transaction. Wave detail links are released, the shared unit of work is committed and
 * wave statuses are recalculated. The method finally throws with the first recorded failure.
 * OrderWithdraw runs cancel picking order by order and stops at the first failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Repository.Repository;
using AutoMapper;
using SCM.Contract.WebApi;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Repository.Base;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Dynamic;
using System.Data;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Repository.Other;
using Quantum.FrameWorkCore.EFEx;

using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.UserSession;
using Model = SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.ValueConverter;
using Quantum.FrameWorkCore.BaseClass.Logger;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.NLogEx;
using System.ServiceModel;
using System.Net.Http;
using Newtonsoft.Json;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Common.EFEx;
using System.Net.NetworkInformation;
using Quantum.FrameWorkCore.Vaildation;
using SCM.WMS7.Service.Order;
using Quantum.Framework;
using SCM.WMS7.Service.Tools;
using Nest;
using Microsoft.Extensions.Configuration;
using SCM.WMS7.Service.Common.MyResponse;
using Quantum.FrameWorkCore.BaseClass.Common;
using SCM.WMS7.DTO.Mobile;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.Repository;
using Dapper;
using Quantum.Framework.Infrastructure.Cache;

namespace SCM.WMS7.Service
{
    using Model = SCM.WMS7.Model.Models;
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {

        /// <summary>
        /// 删除出库单
        /// </summary>
        /// <param name="keyValues"></param>
        public void DeleteShippingOrder(List<object[]> keyValues)
        {
            // Resolves a work context from the container and delegates with notManualDelete left
            // false, so the order source check applies.
            var unity = UnityTool.GetUnityContainer();
            DeleteShippingOrder(keyValues, unity);
        }

        /// <summary>
        /// 删除出库单
        /// </summary>
        /// <param name="keyValues"></param>
        public void DeleteShippingOrder(List<object[]> keyValues, IWmsWorkContext unity, bool notManualDelete = false)
        {
            var shippingOrderRepository = unity.Resolve<CrudRepository<Model.shipping_order>>();
            var waveDetailRepository = unity.Resolve<CrudRepository<Model.wave_detail>>();
            var invTransRep = unity.Resolve<CrudRepository<Model.inv_trans>>();
            var shippingPickDetailRep = unity.Resolve<CrudRepository<Model.shipping_pick_detail>>();
            var location_convergeRepository = unity.Resolve<CrudRepository<Model.location_converge>>();
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            // Each key array carries the order ID in element 0; only that element is used here and
            // in the per-order delete step.
            var orderIds = keyValues.Select(s => s[0].ToString()).ToList();
            // Loads in one query every process row for the requested orders whose status and
            // executed step are both past New; an order with any such row is refused below.
            var processes = crudRepository.GetByQuery<Model.shipping_process_list>(n => n.PROCESS_STATUS > CommonStatus.New && n.EXECUTE_OPSTEP_SC > CommonStatus.New && orderIds.Contains(n.ORDER_ID), true);
            var unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var outboundCommon = unity.Resolve<OutboundCommonMethod>();

            // Collects one entry per rejected or failed order; the first entry becomes the
            // exception at the end, after successful deletions are committed.
            var resultList = new List<SyncResult>();
            var iLoginUser = UserContext.GetLoginUser();
            string userSessionID = UserContext.GetUserSessionID();
            var removeList = new List<Model.shipping_order>();

            // Wave IDs whose detail rows are removed; filled during wave release and used after
            // commit to recalculate each wave's status.
            var waveIds = new List<string>();
            //如果先波次后要删出库单可能会存在问题
            for (int i = keyValues.Count - 1; i > -1; i--)
            {
                var order = shippingOrderRepository.GetByID(keyValues[i]);
                if (order == null)
                {
                    resultList.Add(new SyncResult { WH_ID = "", DATA_ID = keyValues[i].ToString(), IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000059"), ERROR_MSG_CODE = "OT000001" });
                    keyValues.RemoveAt(i);
                    continue;
                }
                MessageTool.SaveBeginEventLog("WMS", C.R("出库单删除"), CommonMethod.MapData(order, new ShippingOrderEditDTO()).ToJson(false), iLoginUser, userSessionID, null, null, null, null);
                // Passing notManualDelete as true skips this check, so callers can delete orders
                // whose source is neither FromManual nor FromImport.
                if (!notManualDelete && !order.ORDER_FROM_SC.Equals("FromManual") && !order.ORDER_FROM_SC.Equals("FromImport"))
                {
                    resultList.Add(new SyncResult { WH_ID = order.WH_ID, DATA_ID = order.SHIPPING_ORDER_ID, IS_OK = "N", ERROR_MSG = $"{C.R("OutboundInfoService_000060")};" });
                    keyValues.RemoveAt(i);
                    continue;
                }
                // Only orders still in New status may be deleted.
                if (!order.ORDER_STATUS_SC.Equals(OrderStatus.New))
                {
                    resultList.Add(new SyncResult { WH_ID = order.WH_ID, DATA_ID = order.SHIPPING_ORDER_ID, IS_OK = "N", ERROR_MSG = $"{C.R("OutboundInfoService_000061")};" });
                    keyValues.RemoveAt(i);
                    continue;
                }

                if (processes.Any(n => n.ORDER_ID == order.SHIPPING_ORDER_ID))
                {
                    // When several blocking process rows exist, the one with the lowest SEQ_NO
                    // supplies the step description placed into the message.
                    var p = processes.Where(n => n.ORDER_ID == order.SHIPPING_ORDER_ID).OrderBy(n => n.SEQ_NO).First();
                    resultList.Add(new SyncResult { WH_ID = order.WH_ID, DATA_ID = order.SHIPPING_ORDER_ID, IS_OK = "N", ERROR_MSG = $"{string.Format(C.R("OutboundInfoService_000062"), p.EXECUTE_OPSTEP_DESCR)};" });
                    keyValues.RemoveAt(i);
                    continue;
                }

                // Any OT-type inventory transaction recorded against the order blocks deletion.
                if (invTransRep.GetQueryableByQuery(d => d.ORDER_ID == order.SHIPPING_ORDER_ID && d.TRANS_TYPE == TransType.OT).Any())
                {
                    resultList.Add(new SyncResult { WH_ID = order.WH_ID, DATA_ID = order.SHIPPING_ORDER_ID, IS_OK = "N", ERROR_MSG = $"{C.R("OutboundInfoService_000063")};" });
                    keyValues.RemoveAt(i);
                    continue;
                }
                // Any existing pick detail row for the order blocks deletion.
                if (shippingPickDetailRep.GetQueryableByQuery(q => q.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).Any())
                {
                    resultList.Add(new SyncResult { WH_ID = order.WH_ID, DATA_ID = order.SHIPPING_ORDER_ID, IS_OK = "N", ERROR_MSG = $"{C.R("OutboundInfoService_000064")};" });
                    keyValues.RemoveAt(i);
                    continue;
                }
                if (!string.IsNullOrEmpty(order.LOC_CONVERGE))
                {
                    // Only a converge location currently marked Full is changed, and its status is
                    // set back to Start on the loaded entity.
                    var location_converge = location_convergeRepository.GetByQuery(l => l.LOC_CONVERGE == order.LOC_CONVERGE && l.LOC_CONVERGE_STATUS == LocConvergeStatus.Full, true).FirstOrDefault();
                    if (location_converge != null)
                    {
                        location_converge.LOC_CONVERGE_STATUS = LocConvergeStatus.Start;
                    }
                }

                // Records the deletion operation through the shared unit of work before any of the
                // order's rows are removed.
                outboundCommon.ShippingOrderOperationNew(order.SHIPPING_ORDER_ID, string.Empty, "ReviewService_000002", string.Empty, "OutboundInfoService_000065", unity, unitofWork);
                MessageTool.SaveEventLogToWms("WMS", C.R("出库单删除"), CommonMethod.MapData(order, new ShippingOrderEditDTO()).ToJson(false), iLoginUser, unity, null, null, null, order.SHIPPING_ORDER_ID);

                // Orders placed in a wave are queued so their wave detail rows can be released
                // after the row deletion.
                if (order.IS_WAVE == "Y")
                {
                    removeList.Add(order);


                }
            }

            var sys_Ids = new List<string>();
            // Each surviving order is deleted by its own call, so one failing order does not stop
            // the others.
            for (int i = 0; i < keyValues.Count; i++)
            {
                sys_Ids.Add(keyValues[i][0].ToString());
                try
                {
                    DeleteShippingOrderCommand(keyValues, i);
                }
                catch (Exception ex)
                {
                    resultList.Add(new SyncResult { WH_ID = "", DATA_ID = keyValues[i][0].ToString(), IS_OK = "N", ERROR_MSG = ex.Message });
                    // A failed order is dropped from the wave release list, leaving its wave link
                    // in place since its rows were not deleted.
                    removeList.RemoveAll(o => o.SHIPPING_ORDER_ID == keyValues[i][0].ToString());
                }
            }

            //释放波次
            if (removeList.Count > 0)
            {
                // Despite the variable name, this holds shipping order IDs, used to find the wave
                // detail rows that reference them.
                var waveids = removeList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var waveDetails = waveDetailRepository.GetByQuery(q => waveids.Contains(q.SHIPPING_ORDER_ID), true);
                if (waveDetails.Count > 0)
                {
                    foreach (var item in waveDetails)
                    {
                        CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "WAVE_DETAIL", new List<string>() { "WAVE_ID", "SHIPPING_ORDER_ID" }, new List<string>() { item.WAVE_ID, item.SHIPPING_ORDER_ID });
                        // Adds each wave ID once, so a wave holding several deleted orders has its
                        // status updated only one time.
                        if (waveIds.FirstOrDefault(f => f == item.WAVE_ID) == null)
                        {
                            waveIds.Add(item.WAVE_ID);
                        }
                    }
                }
            }

            // Commits the wave detail deletions, operation records and event logs made through the
            // shared unit of work.
            unitofWork.Commit(true);
            if (waveIds.Count > 0)
            {
                var wmsRuleBaseService = unity.Resolve<OutboundCommonMethod>();

                foreach (var solid in waveIds)
                {
                    // Runs after the commit so each wave's status is worked out without the
                    // removed detail rows.
                    wmsRuleBaseService.UpdateWaveStatus("", solid, null, null, true);
                }
            }
            if (resultList.Count > 0)
            {
                // Successful deletions are already committed when this reports only the first
                // failure and its message code.
                throw new BusinessException(resultList[0].ERROR_MSG, resultList[0].ERROR_MSG_CODE);
            }
        }
        /// <summary>
        /// Deletes one order's rows from each child table and finally the header row, all inside
        /// one database transaction on the service's own unit of work.
        /// </summary>
        private void DeleteShippingOrderCommand(List<object[]> keyValues, int i)
        {
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Child tables are cleared before SHIPPING_ORDER. The two process tables are
                    // matched on ORDER_ID instead of SHIPPING_ORDER_ID.
                    string key = "SHIPPING_ORDER_ID";
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_EQUIPMENT_DETAIL", key, keyValues[i][0].ToString());
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_STOCKUP_DETAIL", key, keyValues[i][0].ToString());
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_DETAIL_UDF", key, keyValues[i][0].ToString());
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_DETAIL_LOT", key, keyValues[i][0].ToString());
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_ORDER_DETAIL", key, keyValues[i][0].ToString());
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_UDF", key, keyValues[i][0].ToString());
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_PROCESS_LIST", "ORDER_ID", keyValues[i][0].ToString());
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_PROCESS", "ORDER_ID", keyValues[i][0].ToString());
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_TRADE_PARTNER", key, keyValues[i][0].ToString());
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_TRANSPORT", key, keyValues[i][0].ToString());
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_ORDER", key, keyValues[i][0].ToString());
                    // The unit of work is committed before the transaction, so both the tracked
                    // changes and the raw deletes are part of the same transaction commit.
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    //回滚
                    tran.Rollback();
                    // Rethrows after rollback so the calling loop records this order as failed.
                    throw;
                }

            }

        }

        #region 取消拣货

        /// <summary>
        /// 取消拣货
        /// </summary>
        /// <param name="shippingOrder"></param>
        public SyncResult OrderWithdraw(OrderDetailActionRequest shippingOrder, RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // Holds the result of the latest per-order call; on success it is returned as is.
            SyncResult syncResult = new SyncResult();
            // An empty order list returns a failure result instead of doing nothing.
            if (shippingOrder.Orders.Count > 0)
            {
                //行操作
                foreach (var orderLine in shippingOrder.Orders)
                {
                    // Line IDs are joined with commas, so lines ["1","2"] are passed as "1,2".
                    syncResult = OrderWithdraw(orderLine.OrderId, string.Join(",", orderLine.LineIds.ToArray()), wh);
                    if (syncResult.IS_OK == "N")
                    {
                        // Stops at the first failing order and prefixes its ID to the message.
                        // Orders handled before it are not undone here.
                        return new SyncResult { IS_OK = "N", ERROR_MSG = $"{orderLine.OrderId},{syncResult.ERROR_MSG}" };
                    }
                }
            }
            else
            {
                syncResult = new SyncResult { IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000104") };
            }

            // After all orders succeed, this is the result of the last order's call.
            return syncResult;
        }

        #endregion
    }
}
