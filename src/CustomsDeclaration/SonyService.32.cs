/*
 * Ships one outbound order from pick lines already marked as shipped, under a per-order lock and
 * one database transaction, and updates the order totals, its shipped process step, operation flow
 * and wave. It also lists pick info grouped per pick-line key for a paged query, and checks and
 * builds receipt serial history rows for a SKU. Short pass-through members run paged replenishment
 * advice searches and set the inventory-move operation field. In the shipping method, every check
 * runs before the transaction opens, so a rejected order leaves nothing written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Quantum.Framework.Const;
using System.Data;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Const;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Model.Grid;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DbSession;
using Quantum.FrameWorkCore.QuantumValidate;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.SonyApiDTO;
using SCM.WMS7.DTO.API;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Config;
using SCM.WMS7.DTO.Constant;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Serial;
using SCM.WMS7.Model.Models;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Basics;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using AutoMapper;
using SCM.WMS7.Service.WhService;
using Quantum.Applications;
using SCM.WMS7.Service.Converter;
using SCM.WMS7.Service.Reports;
using SCM.WMS7.DTO.Page;
using SCM.WMS7.DTO.Serialize;
using SCM.WMS7.Service.Config;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// Ships one order in a fixed order of steps: lock the order, load the marked pick lines,
        /// validate quantities and the case type, then run the processor per order line and update
        /// the order and its process rows inside a ReadCommitted transaction.
        /// </summary>
        public void RFB2CPickUpdateShipping(string shippingOrderId,string casetype)
        {
            // The lock is keyed by the shipping lock constant plus this order id and uses NoWait;
            // warehouse id and description type must be set before Lock() is called.
            using (FunctionStatusProxyService.QuantumLockManagerProxy lockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(Outbound.OutboundConstant.SHIPPING_LOCK, shippingOrderId, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                try
                {
                    lockManagerProxy.SetWhId(CommonMethod.GetWhGid(_unity));
                    lockManagerProxy.SetDescrType<SonyOrderOperationDesc>();
                    lockManagerProxy.Lock();

                    // Only lines with a positive picked quantity whose PICK_UDF4 equals the
                    // shipped marker text are shipped; other pick lines for the order are ignored.
                    var pickDetails = _repo.GetByQuery<shipping_pick_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId &&
                                                    x.PICKED_QTY > 0 && x.PICK_UDF4 == "已发货");

                    // Grouping by ORDER_LINE_ID lets the processor run once per order line;
                    // Key.Value below requires every grouped line id to be non-null.
                    Dictionary<decimal?, List<shipping_pick_detail>> orderLineIdDict = pickDetails.GroupBy(n => n.ORDER_LINE_ID).ToDictionary(p => p.Key, p => p.ToList());
                    ShippingProcessor shippingProcessor = _unity.Resolve<ShippingProcessor>();
                    // The processor's own order-status check is turned off; this method does its
                    // own checks on shipped and picked quantities below.
                    shippingProcessor.SetOptions(new ShippingOrderOptions
                    {
                        IsCheckOrderStatus = false
                    }
                    );
                    shipping_order order = _repo.GetByID<shipping_order>(shippingOrderId);
                    // Any shipped quantity already on the order rejects the call, so running it
                    // twice cannot ship the same order twice.
                    if (order.TOTAL_SHIPPED_QTY > 0)
                    {
                        throw new BusinessException("出库订单" + shippingOrderId + ",已发货");
                    }
                    //检查PICK数量
                    var pickQty = pickDetails.Sum(n => n.PICKED_QTY);
                    // The summed marked pick quantity must match the order total. For example, an
                    // order of 10 with marked picks of 4 and 5 gives 9, which is not 10, so it
                    // throws.
                    if (order.TOTAL_ORDER_QTY != pickQty)
                    {
                        throw new BusinessException("出库订单" + shippingOrderId + ",滑槽号没有完全扫描");
                    }
                    if (!string.IsNullOrEmpty(casetype))
                    {
                        // A given case type must match a container of type "Carrton"; the first
                        // match is used.
                        var container = _repo.GetQueryableByQuery<container>(n => n.CONTAINER_ID == casetype && n.CONTAINER_TYPE == "Carrton").FirstOrDefault();
                        if (container == null)
                        {
                            throw new BusinessException("箱型" + casetype + ",不存在");
                        }
                        else
                        {
                            casetype = container.CONTAINER_ID;
                        }
                    }
                    List<shipping_process_list> lineProcesses = _repo.GetByQuery<shipping_process_list>(n => n.ORDER_ID == shippingOrderId);
                    // First throws when no process step has the Shipped opstep; this happens
                    // before the transaction, so nothing has been written yet.
                    var deliOperation = lineProcesses.First(n => n.EXECUTE_OPSTEP_SC == OrderStatus.Shipped);
                    using (var transation = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            foreach (var orderProcessData in orderLineIdDict)
                            {
                                // SetProcessData must come before Exceute so the processor works
                                // on the right order line.
                                shippingProcessor.SetProcessData(shippingOrderId, orderProcessData.Key.Value);
                                shippingProcessor.Exceute(orderProcessData.Value);
                            }
                            if (!string.IsNullOrEmpty(casetype))
                            {
                                // If the order has no shipping_udf row, the case type is not
                                // stored and no error is raised.
                                var shippingUdf=_repo.GetByID<shipping_udf>(shippingOrderId);
                                if(shippingUdf!=null)
                                {
                                    shippingUdf.SO_UDF33 = casetype;
                                }
                            }
                            
                            // Moves the marked quantity from picked to shipped. For example,
                            // shipped 0 and picked 10 with pickQty 10 become shipped 10 and picked
                            // 0.
                            order.TOTAL_SHIPPED_QTY = CommonMethod.GetDecPlus(order.TOTAL_SHIPPED_QTY, pickQty);
                            order.TOTAL_PICKED_QTY = CommonMethod.GetDecReduce(order.TOTAL_PICKED_QTY, pickQty);
                            order.ACTUAL_SHIP_DATE = DateTime.Now;
                            order.ORDER_STATUS_SC = OrderStatus.Shipped;
                            // The Shipped step is marked complete, and its start, end and update
                            // times are all set to the current time.
                            deliOperation.PROCESS_STATUS = ProcessStatus.Complete;
                            deliOperation.EXECUTE_B_DATE = DateTime.Now;
                            deliOperation.EXECUTE_E_DATE = DateTime.Now;
                            deliOperation.UPDATED_BY = LoginUser.UserID;
                            deliOperation.UPDATED_DATE = DateTime.Now;
                            var OrderProcess = _repo.GetByID<shipping_process>(shippingOrderId);
                            // The order's operation flow is recomputed from the line process rows
                            // with the "OT" code.
                            OrderProcess.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shippingOrderId, OrderProcess.ORDER_OPERATION_FLOW, lineProcesses, "OT");
                            _outboundCommonMethod.ShippingOrderOperationNew(shippingOrderId, string.Empty, "Outbound_000112", "{1}{2}", "Outbound_000113,BaseInfoService_000302", _unity);
                            // The wave status is refreshed only when the order belongs to a wave.
                            if (!string.IsNullOrEmpty(order.WAVE_ID))
                            {
                                _outboundCommonMethod.UpdateWaveStatus("", order.WAVE_ID, _whModel, _unity, true);
                            }

                            // The unit of work is committed before the database transaction, so
                            // its pending changes are written inside that transaction.
                            _unitofWork.Commit(true);
                            transation.Commit();
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogError(ex);
                            // Any failure is logged, both the unit of work and the transaction are
                            // rolled back, and the exception is passed on to the caller.
                            Rollback(_unitofWork, transation);
                            throw ex;
                        }
                    }
                }
                finally {

                }
            }
        }

        /// <summary>
        /// 接口-PC领料前获取滑槽号拣货信息
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public List<B2CPickInfo> GetB2CPickInfo(SearchParameters param)
        {
            List<B2CPickInfo> list = new List<B2CPickInfo>();
            // The caller's search parameters drive a paged query of pick details; an empty page
            // returns an empty list without loading any orders.
            var pickList = _repo.GetByPage<shipping_pick_detail>(param, "",true).ToList();
            if (!pickList.Any())
            {
                return list;
            }
            var shippingIDs = pickList.Select(n => n.SHIPPING_ORDER_ID).Distinct();
            // Order views for all distinct order ids on the page are loaded in one call, and each
            // group is matched to its order below.
            var orders = _repo.GetByIDs<v_shipping_list>(n => n.SHIPPING_ORDER_ID, shippingIDs.ToList());
            // Produces one row per distinct PICK_UDF3, PICK_UDF4 and order combination. Status and
            // updated date come from the group's first line, and SO_UDF15 and the external id come
            // from the matching order view; First throws when no view matches.
            return pickList.ToList().GroupBy(x => new
            {
                x.PICK_UDF3,
                x.PICK_UDF4,
                x.SHIPPING_ORDER_ID
            }).Select(x => new B2CPickInfo
            {
                PICK_UDF3 = x.Key.PICK_UDF3,
                PICK_UDF4 = x.Key.PICK_UDF4,
                SHIPPING_ORDER_ID = x.Key.SHIPPING_ORDER_ID,
                SO_UDF15 = orders.First(z => z.SHIPPING_ORDER_ID == x.Key.SHIPPING_ORDER_ID).SO_UDF15,
                ORDER_STATUS_SC = x.First().ORDER_STATUS_SC,
                UPDATED_DATE=x.First().UPDATED_DATE,
                EXTERNAL_ORDER_ID = orders.First(z => z.SHIPPING_ORDER_ID == x.Key.SHIPPING_ORDER_ID).EXTERNAL_ORDER_ID
            }).ToList();
        }

        /// <summary>
        /// 针对SONY 检查SerialNo是否已经收货过
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="serialList"></param>
        private void CheckSerialReceipt(string receiptId, string skuId,List<string> serialList)
        {
            // Looks for existing history rows with this receipt, this SKU and any of the given
            // serials. Any match throws with all matched serials joined by ", ". An empty list
            // finds nothing and passes.
            var serialDetailHistoryList = _repo.GetByQuery<receipt_serial_detail_history>(n => n.RECEIPT_ID.Equals(receiptId)
                    && n.SKU_ID == skuId && serialList.Contains(n.SERIAL_NO));
            if (serialDetailHistoryList.Any())
            {
                var serialNos = serialDetailHistoryList.Select(n => n.SERIAL_NO);
                throw new BusinessException(String.Format(
                                                "BaseInfoService_000037".R(),
                                               string.Join(", ", serialNos)));
            }
        }

        /// <summary>
        /// 针对API 生成SerialDetailHistory,Gen10-266
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="ownerId"></param>
        /// <param name="serialEntities"></param>
        /// <param name="skuId"></param>
        /// <param name="skuProperty"></param>
        /// <returns></returns>
        private List<receipt_serial_detail_history> GenSerialDetailHistoies(string receiptId, string ownerId, List<SerialEntity> serialEntities,string skuId,string skuProperty)
        {
            var serialFullList = serialEntities.Select(n => n.SERIAL_NO).ToList();
            var serialFullDetailList = new List<receipt_serial_detail_history>();
            // Both owner and SKU are needed to find the SKU rule; a missing rule throws before any
            // row is built.
            var skuRule = _repo.GetByID<sku_rule>(ownerId,skuId);
            if(skuRule==null)
            {
                throw new BusinessException(String.Format(
                                    "BaseInfoService_000028".R(), ownerId, skuId));
            }
            // Builds one history row per input serial. A duplicated serial number gives one row
            // per occurrence, each filled from the first entity with that number.
            foreach (var serial in serialFullList)
            {
                var serialEntity = serialEntities.First(n => n.SERIAL_NO == serial);
                // New rows start with the New status, EDI flag "N" and a fresh GUID; RSDH_UDF3 is
                // "GS1" only when the SKU rule's SERIAL_RULE_ID is "GS1", otherwise empty.
                var receiptSerialHistory = new receipt_serial_detail_history
                {
                    SERIAL_NO = serial,
                    SKU_ID = skuId,
                    IS_EDI_SYNC_FLG = "N",
                    RECEIPT_SERIAL_STATUS = SCM.WMS7.DTO.Enum.CommonStatus.New,
                    SERIAL_GUID = CommonMethod.GenerateGUID(),
                    SKU_PROPERTY = skuProperty,
                    RECEIPT_ID = receiptId,
                    OWNER_ID = ownerId,
                    CARTON_NUMBER = serialEntity.CARTON_NO,
                    EXPIRE_DATE = serialEntity.EXPIRE_DATE,
                    EXTERNAL_LOT = serialEntity.EXTERNAL_LOT,
                    PACK_QTY = serialEntity.PACK_QTY,
                    RSDH_UDF3= ("GS1" == skuRule.SERIAL_RULE_ID)? "GS1": string.Empty,
                    SERIAL_QR_CODE= serialEntity.SERIAL_QR_CODE
                };

                AutoFillModelData(receiptSerialHistory);
                serialFullDetailList.Add(receiptSerialHistory);
            }
            // The rows are only collected in a list and returned; saving them is left to the
            // caller.
            return serialFullDetailList;
        }

        public void SetInvMoveOperation(CreateInvMoveOperation operation)
        {
            // Replaces any operation set earlier on this service instance.
            _createInvMoveOperation = operation;
        }

        public List<replenishment_advice_order> SearchReplenishmentAdviceOrder(SearchParameters queryparameters)
        {
            // Runs the paged query from the caller's parameters and materializes the page.
            return _repo.GetByPage<replenishment_advice_order>(queryparameters).ToList();
        }

        public List<replenishment_advice_order_detail> SearchReplenishmentAdviceOrderDetail(SearchParameters queryparameters)
        {
            // Same paged query pattern as above, applied to the advice order detail rows.
            return _repo.GetByPage<replenishment_advice_order_detail>(queryparameters).ToList();
        }
    }
}
