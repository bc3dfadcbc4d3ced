/*
 * Cancels outbound stock allocation for a list of pick details one item at a time, and holds
 * helpers that filter successful picks and log cancel-allocation events. SaveCancelAllocate first
 * loads the matching order lines and their BOM rows in one scope. It then gives each pick detail
 * its own child container and ReadCommitted transaction, may delete the order's wave, runs the
 * cancel through OutboundFunction, adjusts BOM data and commits. A failure on one item is rolled
 * back and recorded as an "N" SyncResult, so later items still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using Quantum.Framework.WechatBasic.Helper;
using SCM.RoleManage.DTO;
using SCM.WMS7.DAL.Repository;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.ResponseResult;
using SCM.WMS7.DTO.ResponseResult.PickTask;
using SCM.WMS7.DTO.ResponseResult.WavePickingTask;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PutAwayManangement;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        public shipping_order_detail OrderDetail { get; private set; }

        /// <summary>
        /// 取消分配
        /// </summary>
        public List<SyncResult> SaveCancelAllocate(object obj, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> list = new List<SyncResult>();
            // obj must be a List<shipping_pick_detail>; any other type makes logUsers null, and
            // the Select below then throws before any item is processed.
            var logUsers = obj as List<shipping_pick_detail>;
            Common.CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            //锁定后释放到波次的波次编号
            List<string> shippingWaveIds1 = new List<string>();
            List<bom_detail> boms = new List<bom_detail>();
            List<shipping_order_detail> shippingOrderDetails = new List<shipping_order_detail>();
            // This first scope only preloads order details and BOM rows; the scope is disposed
            // before the loop, and the lists keep the loaded rows for every item.
            using (var childScope = Service.Tools.UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = childScope.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
                // Order ids and line ids are collected separately, so the query matches any
                // combination: requesting (A,1) and (B,2) can also load (A,2). The exact pair is
                // picked later with First.
                var ids = logUsers.Select(s => s.SHIPPING_ORDER_ID)
                    .Distinct().ToList();
                var lineIds = logUsers.Select(s => s.ORDER_LINE_ID)
                        .Distinct().ToList();
                // Result blocks on the async query, so this method runs fully synchronously.
                shippingOrderDetails = unity.GetByQueryAsync<shipping_order_detail>(q => ids.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID)).Result;//订单明细
                // Only details with a non-blank BOM_SKU contribute BOM ids; if none do, bomIds is
                // empty and no BOM rows load.
                var bomIds = shippingOrderDetails.Where(w => !string.IsNullOrWhiteSpace(w.BOM_SKU)).Select(s => s.BOM_SKU)
                    .Distinct().ToList();
                boms = unity.GetByQueryAsync<Model.Models.bom_detail>(q => bomIds.Contains(q.BOM_ID)).Result;
               
            }
                //取消分配之前需要判断此批次下面的分配任务是否是没有锁定的

                foreach (var item in logUsers)
                {
                    // This check is outside the per-item try, so the BusinessException ends the
                    // whole call; items handled before it stay committed.
                    if (!string.IsNullOrEmpty(item.PICK_UDF2) && item.PICK_UDF2==C.R("OutboundInfoService_000147"))
                    {
                        throw new BusinessException(C.R("OutboundInfoService_000148"));
                    }
                    // A fresh child container per item gives it its own unit of work and
                    // transaction, so one item's rollback never touches another's changes.
                    using (var childScope = Service.Tools.UnityTool.GetCreateChildContainer(ref wh))
                    {
                        IWmsWorkContext unity = childScope.WorkContext as IWmsWorkContext;
                        // Called before the transaction opens and outside the try, so it is not
                        // rolled back with the item, and an exception here ends the whole call.
                        SendCancelOrderDetailAllocateMessage(unity, item.WH_ID, item.SHIPPING_ORDER_ID, item.PICK_ID);

                        var outboundFunction = unity.Resolve<Outbound.OutboundFunction>();
                        var uow = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                        var uowWrap = unity.Resolve<Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();
                        var waveService = unity.Resolve<WavePickTaskService>();
                        var repository = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
                        // The transaction wraps the wave delete, the cancel, the BOM update and
                        // the order message for this single item.
                        var trans = uow.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                        string deletedWaveId = null;
                        try
                        {
                            //先解除波次
                            if (!shippingWaveIds.IsEmpty() && shippingWaveIds.ContainsKey(item.SHIPPING_ORDER_ID))
                            {
                                var waveId = shippingWaveIds[item.SHIPPING_ORDER_ID];
                                // Whole-wave cancel needs the flag to equal exactly "Y" and a
                                // non-empty wave id; SetWholeCancel is set before
                                // ExecuteCancelAllocate so that call runs in that mode.
                                if ("Y".Equals(waveIsWholeCancelAllocate) && !string.IsNullOrEmpty(waveId))
                                {
                                    outboundFunction.SetWholeCancel();
                                    // This list spans the whole call, so a wave shared by several
                                    // lines is deleted only once, by the first line whose delete
                                    // is committed.
                                    if (!shippingWaveIds1.Contains(waveId))
                                    {
                                        waveService.DeleteByWaveId(waveId);
                                        deletedWaveId = waveId;
                                    }
                                }
                            }

                            var res = outboundFunction.ExecuteCancelAllocate(unity, uow, item, loginUser.UserID);

                            //更新bom
                            var detialData = shippingOrderDetails.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == item.ORDER_LINE_ID);
                            // BOM data is updated only when this pick's SKU is the main component
                            // of the line's BOM.
                            if (boms.Any(a => a.BOM_ID == detialData.BOM_SKU && a.IS_MAIN_CONPONENT == "Y" && a.COMPONENT_SKU_ID == item.SKU_ID))
                            {
                                UpdateAllocateBomInfo(detialData, boms, true, new List<shipping_pick_detail>() { item }, repository);
                            }

                            // The order-level message goes out only on an "Y" result, yet the
                            // commits below run for either result value.
                            if (res.IS_OK == "Y")
                            {
                                SendCancelOrderAllocateMessage(unity, item.SHIPPING_ORDER_ID);
                            }

                            // Both units of work are committed before the database transaction, so
                            // their changes are written inside it before it closes.
                            uow.Commit(true);
                            uowWrap.Commit();
                            trans.Commit();
                            if (deletedWaveId != null)
                            {
                                shippingWaveIds1.Add(deletedWaveId);
                            }

                            list.Add(res);
                        }
                        catch (BusinessException ex)
                        {
                            try
                            {
                                // The wrapper is reset before rollback; any error from either is
                                // only logged, so the loop keeps going.
                                uowWrap.Reset();
                                trans.Rollback();
                            }
                            catch (Exception exe)
                            {
                                //事务异常不能抛出，防止下一个数据无法执行
                                Quantum.FrameWorkCore.Log.LogEx.LogDebug(exe.Message);
                            }

                            // Business failures keep the exception's message code; the general
                            // catch below has none to copy.
                            list.Add(new SyncResult()
                            {
                                WH_ID = item.WH_ID,
                                DATA_ID = item.SHIPPING_ORDER_ID,
                                DATA_LINE_ID = item.ORDER_LINE_ID.ToString(),
                                IS_OK = "N",
                                ERROR_MSG = string.Format(C.R("OutboundInfoService_000149"), item.SHIPPING_ORDER_ID, item.ORDER_LINE_ID.ToString(), ex.Message),
                                ERROR_MSG_CODE = ex.MesssageCode
                            });
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                uowWrap.Reset();
                                trans.Rollback();
                            }
                            catch (Exception exe)
                            {
                                //事务异常不能抛出，防止下一个数据无法执行
                                Quantum.FrameWorkCore.Log.LogEx.LogDebug(exe.Message);
                            }

                            list.Add(new SyncResult()
                            {
                                WH_ID = item.WH_ID,
                                DATA_ID = item.SHIPPING_ORDER_ID,
                                DATA_LINE_ID = item.ORDER_LINE_ID.ToString(),
                                IS_OK = "N",
                                ERROR_MSG = string.Format(C.R("OutboundInfoService_000149"), item.SHIPPING_ORDER_ID, item.ORDER_LINE_ID.ToString(), ex.Message)
                            });
                        }
                        finally
                        {
                            // Disposing in finally releases the transaction whether the item
                            // committed or failed.
                            trans.Dispose();
                        }
                    }

                }
            // The list holds one result per processed item, in input order.
            return list;
        }

        /// <summary>
        /// Filters pick details down to those whose PICK_ID appears as DATA_ID of an "Y" result.
        /// </summary>
        private List<shipping_pick_detail> GetSuccessPickDetails(
            List<shipping_pick_detail> pickDetails, List<SyncResult> res)
        {
            //找到成功的数据
            var successPickIds = res
                .Where(x => x.IS_OK == "Y")
                .Select(x => x.DATA_ID)
                .ToList();

            //判断如果count相等：直接返回
            if (pickDetails.Count == successPickIds.Count)
            {
                return pickDetails;
            }
            else
            {
                // With 3 details and successes for P1 and P3, only those two details are returned.
                return pickDetails
                    .Where(x => successPickIds.Contains(x.PICK_ID))
                    .ToList();
            }
        }

        private void SendShippingCancelAllocateMessage(IWmsWorkContext unity, List<shipping_pick_detail> pickDetails)
        {
            var whGid = Common.CommonMethod.GetWhGid(unity);

            // One tuple per shipping order: picks P1 and P2 on order A and P3 on order B give two
            // tuples, each holding the serialized order payload and the order id.
            var msgParams = pickDetails
                .GroupBy(n => n.SHIPPING_ORDER_ID)
                .Select(n => new Tuple<string, string>(
                            new { SHIPPING_ORDER_ID = n.Key, PICK_DETAILS = n.Select(x => new { PICK_ID = x.PICK_ID, ALLOCATED_QTY = x.ALLOCATED_QTY, SKU_ID = x.SKU_ID, LPN_ID = x.LPN_ID, LOC = x.LOC, CASE_ID = x.CASE_ID, LOT = x.LOT }).ToList(), WH_GID = whGid }
                            .JsonSerializer(false),
                            n.Key)
                )
                .ToList();

            var loginUser = Utility.GetLoginUser();
            var sessionId = Utility.GetUserSessionID();

            // All tuples are saved as event logs in one call, tagged with the current login user,
            // session id and warehouse.
            Tools.MessageTool.SaveEventLogs(
                "WMS",
                "出库取消分配",
                msgParams,
                loginUser,
                sessionId,
                whGid: whGid,
                wh: Common.CommonMethod.GetWh(unity)
                );
        }

    }
}
