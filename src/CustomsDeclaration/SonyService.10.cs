/*
 * Scans serial numbers for one SKU of a shipping order and ships the matching pick details
 * directly, without a separate picking step. ScanSerialAndShippedBySku2 takes an order lock and
 * then a wave lock. A WaveSerialShippedService turns the scanned serials into pick quantities. The
 * method then updates the pick details, order lines and order header and commits them, together
 * with a SQL update of the header totals, in one database transaction. UpdateOrderFlag loads the
 * header into the shared _order field, and BuildShippedResult reports remaining and shipped
 * quantities afterwards; any failure resets the unit of work, writes an operation error log and
 * rethrows as BusinessException.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Helpers;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ObjectConvert;
using Quantum.FrameWorkCore.Utility.Exceptions;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Outbound;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using Microsoft.EntityFrameworkCore.Internal;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// Returns the JSON of the WebApiResult built after commit. skuLot must not be null,
        /// because SKU_PROPERTY is read from it on every path.
        /// </summary>
        public string ScanSerialAndShippedBySku2(string orderId, string skuId, LotAttributeDTO skuLot, string serialNo, string checkCode, bool isAssignSerialShip)
        {
            // The first lock is keyed by order id and SKU, so concurrent scans of the same SKU on
            // the same order wait for each other.
            using (var o = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping", orderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId))
            {
                var startTime = DateTime.Now;
                o.SetWhId(_whModel.WH_GID);

                o.Lock();

                var shippingOrderProcessor = _unity.Resolve<ShippingProcessor>();

                var serialProcessor = _unity.Resolve<WaveSerialShippedService>();
                // With auto-commit off, the processor's changes stay pending in the unit of work
                // until the explicit commit inside the transaction below.
                serialProcessor.SetIsAutoCommit(false);

                serialProcessor.SetOptions(new SerialOptions
                {
                    IsDirectyShipped = true,
                    JudgeSerialUniqueMode = _judgeSerialUniqueMode,
                    IsBomShipped = _isBomShipped,
                    IsRedirectedPickShipped = false,
                });

                // When BOM shipping is on, the BOM SKU taken from skuLot.LOT_ATTR01 is passed
                // along; otherwise null is passed.
                serialProcessor.SetProcessData(orderId, null, null, skuId, null, false, _isBomShipped ? skuLot.LOT_ATTR01 : null);

                // The second lock is keyed by the wave of the order loaded by SetProcessData. If
                // there is no order or no wave id, a new GUID is used as the key, so that lock is
                // shared with no other call.
                using (var a = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping", serialProcessor.ShippingOrder?.WAVE_ID ?? CommonMethod.GenerateGUID(), null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId))
                {
                    a.SetWhId(_whModel.WH_GID);

                    a.Lock();
                    try
                    {
                        serialProcessor.Scan(serialNo, skuLot.SKU_PROPERTY, checkCode, isAssignSerialShip: isAssignSerialShip);

                        _ownerId = serialProcessor.ShippingOrder.OWNER_ID;//OwnerId必须在serialNoProcesscor初始化之后再赋值，否则会被初始化清空
                        _skuId = skuId;

                        TemporaryStorageOrderSerialNo(serialProcessor.AnalyzeSerials, serialProcessor.ShippingOrder);

                        if (_isBomShipped)
                        {
                            _bomSkuId = skuLot.LOT_ATTR01;
                            // The flag is tested again after SetIsBomShipped, so the BOM checks
                            // run only if it is still true at that point.
                            SetIsBomShipped();
                            if (_isBomShipped)
                            {
                                CheckBom();
                                // Sums PACK_QTY over the scanned serials, counting a null as 0.
                                CheckBomQty(serialProcessor.SerialQuery.SerialList.Sum(n => n.PACK_QTY ?? 0));
                            }
                        }

                        LogEx.LogInfo($"ScanSerialAndShippedBySku-Scan:{(DateTime.Now - startTime).TotalMilliseconds}ms");

                        //只处理标记，不更新条码
                        var pickDetailInfos = serialProcessor.GeneratePickInfo(0);

                        LogEx.LogInfo($"ScanSerialAndShippedBySku-GeneratePickInfo:{(DateTime.Now - startTime).TotalMilliseconds}ms");

                        // The throw lands in the outer catch below, which logs it as an operation
                        // error.
                        if (!pickDetailInfos.Any())
                            throw new BusinessException("没有需要处理的拣货明细");

                        // With {pickA: 3, pickB: 2} this is 5, used both for the header SQL and
                        // for the order status test.
                        var pickedQtyTotal = pickDetailInfos.Values.Sum();//本次总扫描拣配数量

                        shippingOrderProcessor.SetIsAutoCommit(false);
                        //order拣货数量
                        var groupByOrderLineId = pickDetailInfos.Keys.GroupBy(n => n.ORDER_LINE_ID);
                        var lineids = groupByOrderLineId.Select(s => s.Key).ToList();
                        // Only the order lines touched by this scan are loaded; their changes are
                        // saved by the later unit-of-work commit.
                        var orderDetails = _repo.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == orderId && lineids.Contains(q.LINE_ID));

                        foreach (var item in pickDetailInfos.Keys.GroupBy(n => n.ORDER_LINE_ID))
                        {
                            var pickes = item.ToList();
                            pickes.ForEach(f =>
                            {
                                // ASYNC_QTY accumulates the shipped quantity on the pick detail,
                                // and PICK_UDF10 marks it as shipped.
                                f.ASYNC_QTY += pickDetailInfos[f];
                                f.PICK_UDF10 = OrderStatus.Shipped.ToString();

                                //EntityField处理
                                AutoFillModelData(f);
                            });

                            var allPickQty = pickes.Sum(s => pickDetailInfos[s]);
                            //refresh order lin
                            var orderLine = orderDetails.First(f => f.LINE_ID == item.Key);
                            orderLine.SHIPPED_QTY += allPickQty;

                            if (orderLine.PICKED_QTY > 0)
                            {
                                // Shipped quantity is taken out of PICKED_QTY first. With
                                // PICKED_QTY 5 and 3 shipped, PICKED_QTY becomes 2; with
                                // PICKED_QTY 2 and 3 shipped, PICKED_QTY becomes 0 and allPickQty
                                // is left at 1.
                                if (orderLine.PICKED_QTY > allPickQty)
                                {
                                    orderLine.PICKED_QTY = CommonMethod.GetDecReduce(orderLine.PICKED_QTY, allPickQty);
                                    allPickQty = 0;
                                }
                                else
                                {
                                    allPickQty = CommonMethod.GetDecReduce(allPickQty, orderLine.PICKED_QTY);
                                    orderLine.PICKED_QTY = 0;
                                }
                            }
                            //处理明细状态
                            orderLine.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingOrderDetailStatus(orderId, item.Key.Value, _unity, orderLine);

                            AutoFillModelData(orderLine);
                        }

                        //refresh order
                        UpdateOrderFlag(serialProcessor);
                        // The previous status is kept so UpdateShippingOrderProcess receives both
                        // the old and the new status.
                        var oldOrderStatus = _order.ORDER_STATUS_SC;
                        // The order is PartShipped if a touched line still has open quantity, or
                        // if the open quantity summed by a query over all lines of the order
                        // exceeds this scan's total; for example, with 10 open and 6 scanned, 10 >
                        // 6 gives PartShipped.
                        _order.ORDER_STATUS_SC = orderDetails.Sum(n => n.ORDER_QTY - n.SHIPPED_QTY) > (decimal)0
                            || _repo.GetQueryableByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == orderId).Sum(n => n.ORDER_QTY - n.SHIPPED_QTY) > pickedQtyTotal
                            ? SCM.WMS7.DTO.Enum.OrderStatus.PartShipped : SCM.WMS7.DTO.Enum.OrderStatus.Shipped;

                        AutoFillModelData(_order);

                        var r = _outboundCommonMethod.UpdateShippingOrderProcess(_order.SHIPPING_ORDER_ID, _order, oldOrderStatus,
                               _order.ORDER_STATUS_SC, OrderOptionStep.Shipping, _unity, false);
                        // A non-empty string is an error message and aborts the shipment.
                        if (!string.IsNullOrEmpty(r)) throw new BusinessException(r);

                        LogEx.LogInfo($"ScanSerialAndShippedBySku-OnlyFlagExceute:{(DateTime.Now - startTime).TotalMilliseconds}ms");

                        // The same pickDetailInfos is passed so the serial records match the
                        // quantities applied above. It runs before the transaction, so its changes
                        // are saved in the same commit.
                        serialProcessor.ProcessSerial(serialNo, skuLot.SKU_PROPERTY, checkCode, pickDetailInfos);

                        // The raw SQL and the unit-of-work commit share this transaction, so both
                        // are stored or neither is.
                        using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
                        {
                            try
                            {
                                //已分配量扣除
                                _repo.ExecuteSqlCommand(@"UPDATE SHIPPING_ORDER 
                                SET TOTAL_PICKED_QTY = TOTAL_PICKED_QTY -{1}, TOTAL_SHIPPED_QTY = TOTAL_SHIPPED_QTY+{1}                                
                                WHERE SHIPPING_ORDER_ID = {0}", orderId, pickedQtyTotal);

                                _unitofWork.Commit(true);

                                transaction.Commit();

                                LogEx.LogInfo($"ScanSerialAndShippedBySku-数据提交耗时{(DateTime.Now - startTime).TotalMilliseconds}ms");
                            }
                            catch (Exception e)
                            {
                                // Errors during rollback are only logged, so the original
                                // exception is the one that propagates.
                                try
                                {
                                    _unitofWork.Reset();
                                    transaction.Rollback();
                                }
                                catch (Exception ex)
                                {
                                    LogEx.LogDebug(ex.Message);
                                }

                                LogExExt.LogError(e);
                                throw e;
                            }
                        }

                        // The result is built after commit, so its database reads see the new
                        // quantities.
                        return JsonConvert.JsonSerializer(BuildShippedResult(orderId, serialProcessor), false);
                    }
                    catch (Exception e)
                    {
                        // Pending changes are discarded first so the error log written through the
                        // same unit of work does not save them.
                        _unitofWork.Reset();
                        startTime = DateTime.Now;
                        var message = e.Message;
                        CommonMethod.OrderOperationErrorLog(new operation_error_log
                        {
                            OPEARTION_MODULE = "RF发货",
                            OPEARTION_FUNCTION = "一般发货",
                            OPEARTION_INTERFACE_NAME = nameof(ScanSerialAndShippedBySku),
                            OPERATION_DEVICE_TYPE = EnumOperationDeviceType.RF.ToString(),
                            OPERATION_ERROR_CONTENT = message,
                            OPERATION_NAME = "出库订单".R(),
                            OPERATION_TYPE = "SHIPPING_ORDER",
                            ORDER_ID = orderId
                        }, _unity, _unitofWork, _whModel.WH_GID);
                        LogEx.LogInfo($"ScanSerialAndShippedBySku-写错误日志耗时{(DateTime.Now - startTime).TotalMilliseconds}ms");
                        // The caller receives only the message, wrapped in a BusinessException.
                        throw new BusinessException(message);
                    }
                }
            }
        }

        void ProcessAfterShipped(IGrouping<string, shipping_pick_detail> item, Dictionary<shipping_pick_detail, decimal> pickDetailInfos, ShippingProcessor shippingOrderProcessor, string orderId)
        {
            // Copies the quantities of one group of pick details into a new map, hands it to the
            // ShippingProcessor and runs OnlyFlagExceute for the order. An item missing from
            // pickDetailInfos throws.
            Dictionary<shipping_pick_detail, decimal> pickInfo = new Dictionary<shipping_pick_detail, decimal>();

            foreach (var a in item)
            {
                pickInfo.Add(a, pickDetailInfos[a]);
            }
            shippingOrderProcessor.SetProcessData(pickInfo);
            shippingOrderProcessor.OnlyFlagExceute(orderId);
        }


        void UpdateOrderFlag(WaveSerialShippedService service)
        {
            // Replaces the shared _order with the service's order; the status update above reads
            // and writes this field.
            _order = service.GetOrder();
        }

        WebApiResult BuildShippedResult(string orderId, SerialService service)
        {
            // AVAILABLE_QTY is what remains to ship on this order's pick details: allocated plus
            // picked minus shipped. For example, 0 + 5 - 3 gives 2.
            var result = new WebApiResult
            {
                EXEC_RESULT = "Y",
                ID = orderId,
                AVAILABLE_QTY = service.PickDetails.Where(n => n.SHIPPING_ORDER_ID == orderId).Sum(n => n.ALLOCATED_QTY + n.PICKED_QTY - n.ASYNC_QTY)
            };
            //当前整单已发货
            var picks = _repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == orderId).AsNoTracking().ToList();
            // The pick details are read without tracking after commit, so QTY is the order's total
            // shipped quantity so far.
            result.QTY = picks.Sum(n => n.ASYNC_QTY).ToString();
            var isFinished = false;
            if (result.AVAILABLE_QTY == 0)
            {
                var viewResult = _repo.GetQueryableByQuery<v_shipping_pick_list>(n => n.SHIPPING_ORDER_ID == orderId).ToList();
                // BOM ids come from the non-null LOT_ATTR01 values of the pick list rows.
                var bomIds = viewResult.Select(n => n.LOT_ATTR01).RemoveNull().Distinct().ToList();
                if (bomIds.Any())
                {
                    //获取BOM非主配件信息（主有的不做BOM发货SKU数量加总）
                    var noMainConponct = _repo.GetQueryableByQuery<bom_detail>(n => bomIds.Contains(n.SKU_ID) && n.IS_MAIN_CONPONENT == "N").Select(n => n.SKU_ID + ";" + n.COMPONENT_SKU_ID).ToList();
                    viewResult = viewResult.Where(n => !noMainConponct.Contains(n.LOT_ATTR01 + ";" + n.SKU_ID)).ToList();
                }
                var shippedQty = picks.Sum(n => n.ASYNC_QTY);
                // For example, 8 shipped against 8 picked plus allocated means the order is
                // finished.
                isFinished = shippedQty == viewResult.Sum(n => n.PICKED_QTY + n.ALLOCATED_QTY);
                result.STATUS = isFinished ? OrderStatus.Shipped.ToString() : OrderStatus.PartShipped.ToString();
                result.IS_FINISHED = isFinished.ToString().ToLower();
            }
            else
                result.STATUS = OrderStatus.PartShipped.ToString();

            if (isFinished)
                result.NEXT_LOC = _repo.GetByID<shipping_order>(orderId)?.IS_CANCEL;
            return result;
        }
    }
}
