/*
 * Ships part of one SKU on a shipping order straight from picked stock, with the quantity looked
 * up from an airframe code. The method locks the order and then the order's wave. It has
 * WaveSerialShippedService build the wave's pick details and split the quantity across them. It
 * then adds the shipped amounts to the pick details and order lines, recomputes line and order
 * statuses, and commits everything in one ReadCommitted transaction. On any failure it resets the
 * unit of work, writes an operation error log and rethrows the message as a BusinessException.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.AOP;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.Configration;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.Config.IService;
using SCM.Contract.CrossPlatform;
using SCM.Contract.Log.IService;
using SCM.RoleManage.DTO;
using SCM.TMS7.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.BaseData;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Log;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.ViewModel;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// Returns the serialized BuildShippedResult. Only skulot.SKU_PROPERTY is used, as the
        /// pick-detail filter. The quantity is not a parameter; it comes from
        /// GetShippedQtyByAirframeCode.
        /// </summary>
        public string ShippedBySkuNew2(string orderId, string skuId, LotAttributeDTO skulot, string airframeCode)
        {
            // The order-level lock is keyed by orderId plus skuId with one retry, and is released
            // when this using block ends.
            using (var qLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping", orderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId))
            {
                // Start time for the elapsed-millisecond log lines written at later checkpoints.
                var tT11 = DateTime.Now;
                // The warehouse id must be set on the lock before Lock is called.
                qLock.SetWhId(_whModel.WH_GID);
                qLock.Lock();
                var order = _repo.Get<shipping_order>(n => n.SHIPPING_ORDER_ID == orderId);
                var shippingProcessor = _unity.Resolve<ShippingProcessor>();
                var waveSerialShippedService = _unity.Resolve<WaveSerialShippedService>();
                waveSerialShippedService.SetOptions(new SerialOptions()
                {
                    IsDirectyShipped = true,
                    IsBomShipped = _isBomShipped,
                    IsRedirectedPickShipped = false
                });
                // With auto-commit off, the processor's changes stay in the unit of work until the
                // explicit commit inside the transaction below.
                shippingProcessor.SetIsAutoCommit(false);
                if (order == null)
                {
                    throw new BusinessException($"Shipping order {orderId} does not exist");
                }
                // Narrows the serial service's work to this order and SKU before any pick details
                // are built.
                waveSerialShippedService.SetProcessData(orderId, null, null, skuId, null);
                int shippedQty = GetShippedQtyByAirframeCode(airframeCode);
                // The wave lock is taken inside the order lock, so callers always acquire order
                // then wave.
                using (var qLockWav = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping", order?.WAVE_ID ?? CommonMethod.GenerateGUID(), null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId))
                {
                    qLockWav.SetWhId(_whModel.WH_GID);
                    qLockWav.Lock();
                    // Loads the wave's pick details for the lot's SKU_PROPERTY, which the two
                    // quantity checks below rely on.
                    waveSerialShippedService.newBuildPickDetail(new string[] { skulot.SKU_PROPERTY });
                    var pickDetails = waveSerialShippedService.PickDetails;
                    // Shippable stock across the whole wave is picked minus already-shipped
                    // (ASYNC_QTY). For example, picked 10 with 4 shipped leaves 6, so shipping 7
                    // throws.
                    var allCanQty = pickDetails.Sum(n => n.PICKED_QTY - n.ASYNC_QTY);
                    if (allCanQty < shippedQty)
                    {
                        throw new BusinessException(("发货数量" + shippedQty.ToString("F0") + "大于波次单下拣货数量" + allCanQty.GetValueOrDefault().ToString("F0")).R());
                    }
                    // For this order only, allocated plus picked minus shipped counts as
                    // shippable. For example, 2 allocated, 5 picked and 1 shipped gives 6.
                    var allShippedCanQty = pickDetails.Where(n => n.SHIPPING_ORDER_ID == orderId).Sum(n => n.ALLOCATED_QTY + n.PICKED_QTY - n.ASYNC_QTY);
                    if (shippedQty > allShippedCanQty)
                    {
                        throw new BusinessException(("发货数量" + shippedQty.ToString("F0") + "大于可发货数量" + allShippedCanQty.GetValueOrDefault().ToString("F0")).R());
                    }
                    try
                    {
                        LogEx.LogInfo(String.Format($"ShippedBySkuNew-GeneratePickInfo:{(DateTime.Now - tT11).TotalMilliseconds}ms"));
                        shippingProcessor.SetIsAutoCommit(false);
                        // Maps each pick detail to the quantity shipped from it. An empty map
                        // means nothing could be assigned, which is treated as an error.
                        var pickDetailInfos = waveSerialShippedService.GeneratePickInfo(shippedQty);
                        if (!pickDetailInfos.Any())
                        {
                            throw new BusinessException("没有需要处理的拣货明细");
                        }
                        // The total actually assigned, used for the header SQL update and the
                        // order status decision.
                        var shippedCount = pickDetailInfos.Values.Sum();
                        var g = pickDetailInfos.Keys.GroupBy(n => n.ORDER_LINE_ID);

                        List<decimal?> lineids = g.Select(s => s.Key).ToList();

                        // Loads only the order lines touched by the assigned pick details.
                        var orderDetails = _repo.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == orderId && lineids.Contains(q.LINE_ID), true);

                        // For each order line, every pick detail's ASYNC_QTY grows by its assigned
                        // share and is marked Shipped.
                        foreach (var item in pickDetailInfos.Keys.GroupBy(n => n.ORDER_LINE_ID))
                        {
                            var pds = item.ToList();
                            pds.ForEach(f =>
                            {
                                f.ASYNC_QTY = f.ASYNC_QTY + pickDetailInfos[f];
                                f.PICK_UDF10 = OrderStatus.Shipped.ToString();
                                AutoFillModelData(f);
                            });
                            // The line's share is added to SHIPPED_QTY, and PICKED_QTY is reduced
                            // by it, floored at zero. For example, picked 5 and shipped 3 gives 2;
                            // picked 2 and shipped 3 gives 0.
                            var sqty = pds.Sum(s => pickDetailInfos[s]);
                            var item2 = orderDetails.First(f => f.LINE_ID == item.Key);
                            item2.SHIPPED_QTY = item2.SHIPPED_QTY + sqty;
                            if (item2.PICKED_QTY > 0)
                            {
                                if (item2.PICKED_QTY > sqty)
                                {
                                    item2.PICKED_QTY = (CommonMethod.GetDecReduce(item2.PICKED_QTY, sqty));
                                    sqty = 0;
                                }
                                else
                                {
                                    item2.PICKED_QTY = (0);
                                    sqty = (CommonMethod.GetDecReduce(sqty - item2.PICKED_QTY));
                                }
                            }
                            // The line status is recomputed only after its quantities have been
                            // updated.
                            item2.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingOrderDetailStatus(orderId, item.Key.Value, _unity, item2);
                            AutoFillModelData(item2);
                        }
                        _order = order;
                        var oldStatus = _order.ORDER_STATUS_SC;
                        // The order is PartShipped if any loaded line still has ORDER_QTY above
                        // SHIPPED_QTY. If all loaded lines are full, the remaining quantity over
                        // all order lines read from the database is compared with shippedCount.
                        // For example, remaining 8 against 5 shipped gives PartShipped; 5 against
                        // 5 gives Shipped.
                        _order.ORDER_STATUS_SC = orderDetails.Sum(n => n.ORDER_QTY - n.SHIPPED_QTY) > 0 ? OrderStatus.PartShipped : (_repo.GetQueryableByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == orderId).Sum(n => n.ORDER_QTY - n.SHIPPED_QTY) > shippedCount) ? OrderStatus.PartShipped : OrderStatus.Shipped;
                        AutoFillModelData(_order);
                        // A non-empty return value is an error message and aborts the shipment.
                        var flagRe = _outboundCommonMethod.UpdateShippingOrderProcess(_order.SHIPPING_ORDER_ID, _order, oldStatus, _order.ORDER_STATUS_SC, OrderOptionStep.Shipping, _unity);
                        if (!string.IsNullOrEmpty(flagRe))
                        {
                            throw new BusinessException(flagRe);
                        }
                        LogEx.LogInfo(String.Format($"ShippedBySkuNew-OnlyFlagExceute:{(DateTime.Now - tT11).TotalMilliseconds}ms"));
                        // The header SQL and the unit-of-work commit share one transaction, so
                        // either both apply or neither does.
                        using (var dTransaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                        {
                            try
                            {
                                // Moves shippedCount from the header's picked total to its shipped
                                // total; {0} and {1} are bound as parameters.
                                _repo.ExecuteSqlCommand(@"UPDATE SHIPPING_ORDER 
                                SET TOTAL_PICKED_QTY = TOTAL_PICKED_QTY -{1}, TOTAL_SHIPPED_QTY = TOTAL_SHIPPED_QTY+{1}                                
                                WHERE SHIPPING_ORDER_ID = {0}", orderId, shippedCount);
                                _unitofWork.Commit(true);
                                dTransaction.Commit();
                                LogEx.LogInfo(String.Format($"ShippedBySkuNew-数据提交耗时{(DateTime.Now - tT11).TotalMilliseconds}ms"));
                            }
                            catch (Exception ex)
                            {
                                // A failure during rollback is only logged, so the original
                                // exception is the one rethrown.
                                try
                                {
                                    _unitofWork.Reset();
                                    dTransaction.Rollback();
                                }
                                catch (Exception ex2)
                                {
                                    LogEx.LogDebug(ex2.Message);
                                }
                                ex.LogError();
                                throw ex;
                            }
                        }
                        // The result is built from the serial service's state after the commit has
                        // succeeded.
                        return JsonConvert.JsonSerializer(BuildShippedResult(orderId, waveSerialShippedService), false);
                    }
                    catch (Exception e)
                    {
                        // Pending shipping changes are discarded before the error log is written
                        // through the same unit of work.
                        _unitofWork.Reset();
                        var errorTime = DateTime.Now;
                        string msg = e.Message;
                        CommonMethod.OrderOperationErrorLog(new operation_error_log
                        {
                            OPEARTION_MODULE = "RF发货",
                            OPEARTION_FUNCTION = "一般发货",
                            OPEARTION_INTERFACE_NAME = "ScanSerialAndShippedBySku",
                            OPERATION_DEVICE_TYPE = EnumOperationDeviceType.RF.ToString(),
                            OPERATION_ERROR_CONTENT = msg,
                            OPERATION_NAME = "出库订单".R(),
                            OPERATION_TYPE = "SHIPPING_ORDER",
                            ORDER_ID = orderId
                        }, _unity, _unitofWork, _whModel.WH_GID, true);
                        LogEx.LogInfo(String.Format($"ScanSerialAndShippedBySku-写错误日志耗时{(DateTime.Now - errorTime).TotalMilliseconds}ms"));
                        // Only the message is kept; the original exception type and stack are not
                        // passed on to the caller.
                        throw new BusinessException(msg);
                    }
                }
            }
        }
    }
}
