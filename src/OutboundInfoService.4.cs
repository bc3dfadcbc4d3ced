/*
 * Cancels outbound shipping orders, either whole or line by line, and assigns an order's remaining
 * pick lines to one packaging equipment line. CancelOrder loads each order named by a key,
 * validates it with CancelCheck, records the reason and user-defined fields, and then hands the
 * order to CancelShippingOrderDetail. That method holds a per-order processing lock while it sets
 * statuses and quantities, flags the order's wave, completes the cancel process step, logs the
 * post event and operation record, and commits. CheckOrderDetailStatus decides whether a partial
 * cancel has left every stored line cancelled. AllocateShippingEquitmentPack resolves its own
 * context, stamps pick lines with an equipment line and equipment number, recomputes that line's
 * package total, and commits before it logs. The batch and packaging paths collect failures as
 * text or SyncResult entries instead of throwing them.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using AutoMapper;
using Dapper;
using Nest;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications.LogHub.Client;
using Quantum.Applications.Tracing;
using Quantum.FrameWork.Ef.Contract;
using Quantum.FrameWork.EF.QueryInfo;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Contract;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.QueryObject;
using Quantum.FrameWorkCore.Querys;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.QueryObject;
using SCM.Contract.Configration.Config;
using SCM.Contract.Configration.IService;
using SCM.Contract.Log.DTO;
using SCM.Contract.Mobile.DTO;
using SCM.Contract.Mobile.QueryObject;
using SCM.Contract.Mobile.RespObject;
using SCM.Contract.RoleManage;
using SCM.Contract.WebApi;
using SCM.Contract.WebApi.QueryObject;
using SCM.Contract.WebApi.Quartz;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WebWork.QueryObject;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Main;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Filter;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.LogHubEntity;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using static SCM.WMS7.Service.Tools.Utils;
using System.Security;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库(Outbound)服务类 - 信息处理              
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 取消订单明细(无预占明细才能取消)
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="orderModel"></param>
        /// <param name="orderDetails"></param>
        /// <param name="isCheck"></param>
        /// <param name="isWholeCancel"></param>
        public void CancelShippingOrderDetail(IWmsWorkContext unity, shipping_order orderModel, List<shipping_order_detail> orderDetails, bool isCheck = true, bool isWholeCancel = false)
        {
            // The using block holds the order-scoped lock for the whole cancel, including the
            // commit and the message step, and disposes it however the method exits.
            using (QuantumLockManagerProxy lm = QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", orderModel.SHIPPING_ORDER_ID, null, QuantumLockManagerProxy.LockCondition.NoWait))
            {
                // The expiry and the warehouse id are set before Lock() is called, so the lock is
                // taken with both already in place.
                lm.SetExpireTime(1800000);
                lm.SetWhId(CommonMethod.GetWhGid(unity));
                lm.Lock();
                // Caches the text "CancelOrder" under a key built from the order id, for as long
                // as the lock's expiry, as a description of what is processing the order.
                unity.Resolve<CacheManagerEx>().Set(new string[] { "ShippingOrderProcessingDescr", orderModel.SHIPPING_ORDER_ID }, "CancelOrder", lm.ExpireSecondTime);
                var _shippingOrderCrud = unity.Resolve<CrudRepository<shipping_order>>();
                var _MessageTool = unity.Resolve<MessageTool>();
                var _shippingOrderDetailCrud = unity.Resolve<CrudRepository<shipping_order_detail>>();
                var _uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var _uowWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                var _crudRepo = unity.Resolve<CrudRepositoryBase>();
                var _commonMethod = unity.Resolve<OutboundCommonMethod>();
                var _shippingOrderProcessService = unity.Resolve<IShippingOrderProcessService>();

                // Callers that have already validated the order pass isCheck false. CancelOrder
                // does this to avoid running the same checks twice. The check runs outside the
                // try, so its exceptions reach the caller without the wrapping message added
                // below.
                if (isCheck)
                    CancelCheck(unity, orderModel, orderDetails, isWholeCancel);

                try
                {
                    if (isWholeCancel)
                    {
                        // Only a New order has its quantities reduced. For example, a total of 10
                        // with lines of 4 and 6 becomes 0, and both lines become 0. In any other
                        // status the quantities stay as they are and only the statuses change.
                        if (orderModel.ORDER_STATUS_SC == OrderStatus.New)
                        {
                            orderModel.TOTAL_ORDER_QTY = orderModel.TOTAL_ORDER_QTY - orderDetails.Sum(n => n.ORDER_QTY);
                            orderDetails.ForEach(f =>
                            {
                                //全单取消，修改订单总数量为0
                                f.ORDER_QTY = 0;
                            });
                        }
                        orderDetails.ForEach(f =>
                        {
                            f.ORDER_STATUS_SC = CommonStatus.Cancelled;
                        });
                        //订单状态信息
                        orderModel.ORDER_STATUS_SC = CommonStatus.Cancelled;
                        // IS_CANCEL set to "Y" is what later selects the process-list completion
                        // step, which both branches share.
                        orderModel.IS_CANCEL = "Y";
                        //启用订单关联库存续期
                        _shippingOrderProcessService.ProhibitShippingAllowed(orderModel.SHIPPING_ORDER_ID);
                        //回写波次是否有订单取消标识
                        if (!string.IsNullOrWhiteSpace(orderModel.WAVE_ID))
                        {
                            // The wave is updated only when it exists and is not already flagged,
                            // so repeated cancels on one wave cause no redundant writes.
                            var waveModel = _crudRepo.GetByID<wave>(orderModel.WAVE_ID);
                            if (waveModel != null && waveModel.IS_EXISTS_CANCEL_ORDER != "Y")
                            {
                                waveModel.IS_EXISTS_CANCEL_ORDER = "Y";
                                AutoFillModelData(waveModel);
                                _crudRepo.Update(waveModel);
                            }
                        }
                    }
                    else
                    {
                        // For a partial cancel, each listed line's quantity is taken off the order
                        // total before the line is zeroed. For example, a total of 10 with a
                        // cancelled line of 4 leaves 6.
                        orderDetails.ToList().ForEach(f =>
                        {
                            orderModel.TOTAL_ORDER_QTY = orderModel.TOTAL_ORDER_QTY - f.ORDER_QTY;
                            f.ORDER_STATUS_SC = CommonStatus.Cancelled;
                            f.ORDER_QTY = 0;
                        });
                        //检查是否全部明细行都取消，若是，更新订单状态为取消
                        if (CheckOrderDetailStatus(_shippingOrderDetailCrud, orderModel.SHIPPING_ORDER_ID, CommonStatus.Cancelled))
                        {
                            // Reached only when the repository reports every detail line of the
                            // order as Cancelled. The order and its wave are then marked the same
                            // way a whole cancel marks them.
                            orderModel.ORDER_STATUS_SC = CommonStatus.Cancelled;
                            orderModel.IS_CANCEL = "Y";
                            //启用订单关联库存续期
                            _shippingOrderProcessService.ProhibitShippingAllowed(orderModel.SHIPPING_ORDER_ID);
                            //回写波次是否有订单取消标识
                            if (!string.IsNullOrWhiteSpace(orderModel.WAVE_ID))
                            {
                                var waveModel = _crudRepo.GetByID<wave>(orderModel.WAVE_ID);
                                if (waveModel != null && waveModel.IS_EXISTS_CANCEL_ORDER != "Y")
                                {
                                    waveModel.IS_EXISTS_CANCEL_ORDER = "Y";
                                    AutoFillModelData(waveModel);
                                    _crudRepo.Update(waveModel);
                                }
                            }
                        }
                    }

                    // Both branches meet here. An order that is only partly cancelled keeps
                    // IS_CANCEL unset and skips the process-list update.
                    if ("Y".Equals(orderModel.IS_CANCEL))
                    {
                        AutoFillModelData(orderModel);
                        // Takes the first process-list entry of this order whose step is Cancelled
                        // and marks it Complete, with begin and end both set to the current time.
                        // When no entry exists, nothing is recorded.
                        shipping_process_list shippingProcessList = unity.Resolve<CrudRepository<shipping_process_list>>().GetByQuery(d => d.ORDER_ID == orderModel.SHIPPING_ORDER_ID && d.EXECUTE_OPSTEP_SC == CommonStatus.Cancelled).FirstOrDefault();
                        if (shippingProcessList != null)
                        {
                            shippingProcessList.PROCESS_STATUS = ProcessStatus.Complete;
                            shippingProcessList.EXECUTE_B_DATE = DateTime.Now;
                            shippingProcessList.EXECUTE_E_DATE = DateTime.Now;
                        }
                    }

                    // Registers the cancel post event. The event log is written only when the tool
                    // reports a registered log, using the order mapped to a query DTO.
                    _MessageTool.RegisterStandardPostEventCode(StandardPostEventCode.OUT_POST_CANCEL);
                    if (_MessageTool.IsRegisterPostStandardEventLog)
                    {
                        _MessageTool.SaveStandardPostEventLog(WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderQueryDTO>(orderModel, new ShippingOrderQueryDTO()), orderModel.SHIPPING_ORDER_ID);
                    }

                    // The operation record is written before the commit, so it is saved together
                    // with the status changes.
                    _commonMethod.ShippingOrderOperationNew(orderModel.SHIPPING_ORDER_ID, string.Empty, "ReviewService_000002", string.Empty, "ReviewService_000064", unity, _uow);
                    _uowWrap.Commit();

                    #region 消息处理                   
                    SendMessage(this.Unity);
                    #endregion
                }
                catch (Exception ex)
                {
                    // Any failure inside the try, including a failing commit, is rethrown as a new
                    // exception carrying the order id and the original message. The using block
                    // still releases the lock.
                    throw new Exception(string.Format(C.R("OutboundInfoService_000087"), orderModel.SHIPPING_ORDER_ID, ex.Message));
                }
            }
        }

        /// <summary>
        /// 订单取消: each key's element 0 is a shipping order id; the order is cancelled whole
        /// (CancelShippingOrderDetail, which commits per order). Returns the failure texts, empty
        /// when every order was cancelled. The remaining flags of the callers do not change this path.
        /// </summary>
        public string CancelOrder(List<object[]> keyValues, IWmsWorkContext unity, bool isCheck = true, SCM.WMS7.DTO.Edit.ShippingOrderUdfEditDTO shippingOrderUdfEditDTO = null, OperateInfo operateInfo = null, bool isCheckProcessList = false, bool isOmsSyncStatus = true, bool isOpentrans = true, bool externalCall = true, bool cancelByInStockCancel = false)
        {
            string returnMessage = string.Empty;
            var crudRepo = unity.Resolve<CrudRepositoryBase>();
            // Keys that are null or empty are skipped, and element 0 is turned into the order id
            // with ToString. Ids that do not match an order produce neither a cancel nor a
            // message.
            var orderIds = keyValues.Where(k => k != null && k.Length > 0).Select(k => k[0].ToString()).ToList();
            foreach (var orderModel in crudRepo.GetByQuery<shipping_order>(o => orderIds.Contains(o.SHIPPING_ORDER_ID)))
            {
                try
                {
                    // All stored lines are loaded, so the whole-cancel check rejects the order if
                    // any line is no longer New.
                    var orderDetails = crudRepo.GetByQuery<shipping_order_detail>(d => d.SHIPPING_ORDER_ID == orderModel.SHIPPING_ORDER_ID);
                    if (isCheck)
                        CancelCheck(unity, orderModel, orderDetails, true);
                    // The reason and the user are set on the order model before the cancel, so
                    // they travel with the same object that CancelShippingOrderDetail changes.
                    if (operateInfo != null)
                    {
                        orderModel.ORDER_CANCELLATION_REASON = operateInfo.Reason;
                        orderModel.ORDER_CANCELLED_BY = operateInfo.UserId;
                    }
                    if (shippingOrderUdfEditDTO != null)
                    {
                        // The user-defined fields are updated only when the order already has a
                        // shipping_udf record. Otherwise they are left untouched without error.
                        var udf = crudRepo.Get<shipping_udf>(u => u.SHIPPING_ORDER_ID == orderModel.SHIPPING_ORDER_ID);
                        if (udf != null)
                        {
                            WmsAutoMapper.Extend(udf, shippingOrderUdfEditDTO);
                            crudRepo.Update(udf);
                        }
                    }
                    // Passes isCheck false because CancelCheck has just run, and isWholeCancel
                    // true so every loaded line is cancelled.
                    CancelShippingOrderDetail(unity, orderModel, orderDetails, false, true);
                }
                catch (Exception ex)
                {
                    // Each failure is appended with a ";" separator and the loop carries on.
                    // Orders cancelled earlier in the loop stay committed.
                    returnMessage += ex.Message + ";";
                }
            }
            return returnMessage;
        }

        public void SendMessage(IWmsWorkContext unity)
        {
            MultiTaskFactory.RunTask(unity, (u) =>
            {
                var orderService = u.Resolve<OutboundInfoService>();
               
            });
        }

        /// <summary>
        /// 查看行状态是否都是一个值
        /// </summary>
        /// <param name="_shippingOrderDetailCrud"></param>
        /// <param name="orderid"></param>
        /// <param name="orderStatus"></param>
        /// <returns></returns>
        public bool CheckOrderDetailStatus(CrudRepository<shipping_order_detail> _shippingOrderDetailCrud, string orderid, int orderStatus)
        {
            // Collects the distinct statuses of the order's lines. For example, Cancelled and
            // Cancelled reduce to one value and return true, while Cancelled and New return false.
            // An order with no lines yields zero statuses and returns false.
            var flag = false;
            var checkStatus = _shippingOrderDetailCrud.GetByQuery(n => n.SHIPPING_ORDER_ID.Equals(orderid)).Select(n => n.ORDER_STATUS_SC).Distinct().ToList();
            if (checkStatus.Count == 1 && checkStatus.Contains(orderStatus))
                flag = true;
            return flag;
        }

        /// <summary>
        /// 出库订单整单/明细取消检查
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="orderModel"></param>
        /// <param name="cancelOrderDetails"></param>
        /// <param name="isWholeCancel"></param>
        public void CancelCheck(IWmsWorkContext unity, shipping_order orderModel, List<shipping_order_detail> cancelOrderDetails, bool isWholeCancel = false)
        {
            // Cancelled and closed orders are rejected with a message naming the current state.
            if (orderModel.ORDER_STATUS_SC == CommonStatus.Cancelled || orderModel.ORDER_STATUS_SC == CommonStatus.Closed)
            {
                var status = orderModel.ORDER_STATUS_SC == CommonStatus.Cancelled ? C.R("BaseInfoService_000066") : C.R("BaseInfoService_000065");
                throw new Exception(string.Format(C.R("OutboundInfoService_000088"), orderModel.SHIPPING_ORDER_ID, status));
            }
            // Orders at or beyond the PartHands status can no longer be cancelled.
            if (orderModel.ORDER_STATUS_SC >= OrderStatus.PartHands)
                throw new Exception(string.Format(C.R("OutboundInfoService_000089"), orderModel.SHIPPING_ORDER_ID));


            // Setting SYS-10023 caps the status up to which a cancel is allowed. For example, a
            // value of "20" rejects an order at status 30. An empty value skips this check, and a
            // non-numeric value makes int.Parse throw.
            var userConfig = CacheMethod.GetSetting("SYS-10023", null, unity);
            if (!string.IsNullOrWhiteSpace(userConfig.VALUE) && orderModel.ORDER_STATUS_SC > int.Parse(userConfig.VALUE))
            {
                throw new Exception(string.Format(C.R("OutboundInfoService_000090"), orderModel.SHIPPING_ORDER_ID, orderModel.ORDER_STATUS_SC));
            }
            //整单取消，检查订单状态
            if (isWholeCancel)
            {
                // The reassigned list holds only the lines that are not New, and their LINE_IDs go
                // into the error. The caller's list is not changed.
                cancelOrderDetails = cancelOrderDetails.Where(n => !n.ORDER_STATUS_SC.Equals(CommonStatus.New)).ToList();
                if (cancelOrderDetails.Count > 0)
                {
                    throw new Exception(string.Format(C.R("OutboundInfoService_000091"), orderModel.SHIPPING_ORDER_ID, string.Join(", ", cancelOrderDetails.Select(n => n.LINE_ID).ToList())));
                }
            }
        }

        #region 商品包装空托

        /// <summary>
        /// 商品包装空托
        /// </summary>
        /// <param name="shippingorderid">出库订单号</param>
        /// <param name="pickids">行号</param>
        /// <param name="shequipmentNo">商品包装托盘,orderDetails[LINE_ID] + orderDetails[SHIPPING_EQIPMENT_NO]</param>
        /// <returns></returns>
        public List<SyncResult> AllocateShippingEquitmentPack(string shippingorderid, string pickids, string shequipmentNo, string transportModeGId, string transportModeId, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // Holds the order id that every query, log and result below uses.
            var inputOrder = new
            {
                shippingorderid = shippingorderid
            };

            List<SyncResult> SyncResult = new List<SyncResult>();

            // Resolves a work context for the given warehouse configuration. The repositories and
            // the unit of work are all taken from it.
            IWmsWorkContext Unity = UnityTool.GetUnityContainer(ref wh);
            //定义变量
            List<string> listKey = pickids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

            var equipmentList = shequipmentNo.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
            var crud = Unity.Resolve<CrudRepositoryBase>();
            var crudShippingPick = Unity.Resolve<CrudRepository<shipping_pick_detail>>();
            var crudShippingEquipmentPickDetail = Unity.Resolve<CrudRepository<shipping_equipment_detail>>();
            var _uow = Unity.Resolve<UnitOfWork<scmwmsContext>>();
            try
            {
                // Input with fewer than two parts is rejected before anything is written.
                if (equipmentList == null || equipmentList.Count < 2)
                {
                    throw (new BusinessException(C.R(string.Format(C.R("OutboundInfoService_000282")))));
                }
                // The transport mode is written only when a GID is given. An existing record with
                // a different GID is rejected, a matching or blank one is updated, and a missing
                // one is inserted.
                if (!string.IsNullOrEmpty(transportModeGId))
                {
                    var shippingTransport = crud.Get<shipping_transport>(n => n.SHIPPING_ORDER_ID == inputOrder.shippingorderid, false);
                    if (shippingTransport != null && !string.IsNullOrEmpty(shippingTransport.TRANSPORT_MODE_GID) && shippingTransport.TRANSPORT_MODE_GID != transportModeGId)
                    {
                        throw (new BusinessException(C.R("TRANSPORT_MODE_ID") + C.R("OutboundInfoService_000283")));
                    }

                    bool IsAdd = false;
                    if (shippingTransport == null)
                    {
                        shippingTransport = new shipping_transport { SHIPPING_ORDER_ID = inputOrder.shippingorderid };
                        IsAdd = true;
                    }

                    shippingTransport.TRANSPORT_MODE_GID = transportModeGId;
                    shippingTransport.TRANSPORT_MODE_ID = transportModeId;
                    AutoFillModelData(shippingTransport);

                    if (IsAdd)
                    {
                        crud.Insert(shippingTransport);
                    }
                    else
                    {
                        crud.Update(shippingTransport);
                    }
                }
                // Selects lines missing UDF3 or UDF4. An empty pickids matches every pick line of
                // the order. If any selected line already has UDF3 set, the whole request is
                // rejected as already packed.
                var pickList = crudShippingPick.GetByQuery(q => q.SHIPPING_ORDER_ID == inputOrder.shippingorderid);
                //拣货明细表
                var pickListleft = pickList.ToList().Where(f => { return (string.IsNullOrEmpty(f.PICK_UDF3) || string.IsNullOrEmpty(f.PICK_UDF4)) && (listKey.Count == 0 || listKey.Contains(f.PICK_ID)); }).ToList();
                //商品包装已经被操作过
                var pickListleft1 = pickListleft.ToList().Where(s => (s.PICK_UDF3 != null && s.PICK_UDF3 != "")).ToList();
                if (pickListleft1 != null && pickListleft1.Count() > 0)
                {
                    throw (new BusinessException(C.R(string.Format(C.R("OutboundInfoService_000284")))));
                }
                // When no lines remain, nothing is written and the method returns an empty result
                // list.
                if (pickListleft != null && pickListleft.Count > 0)
                {
                    var shipeqNo = equipmentList[0];
                    var lineidstr = equipmentList[1];
                    // The line id is parsed as a decimal to match the equipment detail key. A
                    // non-numeric value throws and ends up as a failure result.
                    var lineid = decimal.Parse(equipmentList[1]);

                    // Each selected line records the line id in UDF3 and the equipment number in
                    // UDF4, and is marked as loaded.
                    pickListleft.ForEach(f =>
                    {
                        f.PICK_UDF3 = lineidstr;
                        f.PICK_UDF4 = shipeqNo;
                        // Every remaining pick line listed in pickids goes onto the one equipment
                        // line given.
                        f.IS_LOAD = "Y";
                        crudShippingPick.Update(f);
                    });
                    // Only the first matching equipment detail is updated. Its status is set to
                    // "20", and its total is the sum of allocated, picked and shipped quantity
                    // over the pick lines carrying this line id. For example, lines of 2+1+0 and
                    // 0+3+0 give 6.
                    var shippingEquipmentDetails = crudShippingEquipmentPickDetail.GetByQuery(s => s.SHIPPING_ORDER_ID == inputOrder.shippingorderid && s.LINE_ID == lineid, true, false);
                    if (shippingEquipmentDetails != null && shippingEquipmentDetails.Count > 0)
                    {
                        var m = shippingEquipmentDetails[0];
                        m.EQIPMENT_STATUS = "20";
                        m.TOTAL_PACKAGE = pickList.Where(w => w.PICK_UDF3 == lineidstr).Sum(s => (s.ALLOCATED_QTY + s.PICKED_QTY) + s.SHIPPED_QTY);
                        crudShippingEquipmentPickDetail.Update(m);
                    }

                    // The commit happens before the log and the result are written. A failure
                    // after this point still produces an "N" result even though the changes are
                    // saved.
                    _uow.Commit(true);

                    // The order line ids of the stamped pick lines are joined with commas into the
                    // operation log text.
                    var lineids = pickListleft.Select(x => x.ORDER_LINE_ID);

                    //记录整体操作日志
                    ShippingOrderOperationNew(inputOrder.shippingorderid, "OutboundInfoService_000285", string.Join(",", lineids.ToArray()) + "{1},{2}",
                        "VAS_001310,OutboundInfoService_000286", "SHIPPING_ORDER");
                    // A success result echoes the raw pickids string as its line ids.
                    SyncResult.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = inputOrder.shippingorderid,
                        DATA_LINE_ID = pickids,
                        IS_OK = "Y",
                        ERROR_MSG = C.R("VAS_000002"),
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the validation rejections above, yields a single "N"
                // result that carries the message and no line ids.
                SyncResult.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = inputOrder.shippingorderid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message,
                });
            }

            return SyncResult;
        }

        #endregion

        /// <summary>
        /// 出库订单整单/明细取消检查
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="shippingOrders"></param>
        /// <param name="shippingEquDetail"></param>
        private static void CheckCancelPicked(IWmsWorkContext unity, List<shipping_order> shippingOrders, shipping_equipment_detail shippingEquDetail)
        {
            // A missing equipment detail is rejected first, so the later checks can read it.
            if (shippingEquDetail == null)
            {
                throw new BusinessException(C.R("VAS_000007"));
            }
            // The equipment status is compared as text with the string form of the PartPicked and
            // Picked statuses. Any other status is rejected.
            if (shippingEquDetail.EQIPMENT_STATUS != OrderStatus.PartPicked.ToString() && shippingEquDetail.EQIPMENT_STATUS != OrderStatus.Picked.ToString())
            {
                throw new BusinessException(C.R("OutboundInfoService_000288"));
            }
            // The equipment detail's order must be among the given orders. Otherwise the error
            // names that order id.
            if (shippingOrders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingEquDetail.SHIPPING_ORDER_ID) == null)
            {
                throw new BusinessException(C.R("ReviewService_000002") + ":" + shippingEquDetail.SHIPPING_ORDER_ID + "," + C.R("OutboundInfoService_000164"));
            }
        }
    }
}
