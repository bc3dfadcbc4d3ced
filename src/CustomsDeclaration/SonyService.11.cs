/*
 * Ships picked stock on one shipping order for one SKU, either by a quantity tied to an airframe
 * code or by scanning a serial number. Both public methods take a shipping lock on the order and
 * SKU, build pick rows with quantities, and give them to a ShippingProcessor with auto-commit off.
 * The processor's flagging then runs inside one database transaction, committed together with the
 * unit of work. On failure the unit of work is reset, an operation error log row is written and a
 * BusinessException carrying the original message is thrown, while the lock is disposed in the
 * finally block. Success returns a serialized WebApiResult.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.Framework.DI.ComponentModel;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ReflectionEx;
using Quantum.FrameWorkCore.StringEx;
using Quantum.FrameWorkCore.WebUI.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Fee.Dto.Base;
using SCM.WMS7.DTO.Fee.Dto.Business;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Order;
using FunctionStatusProxyService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// Ships the quantity GetShippedQtyByAirframeCode returns for airframeCode, spread over
        /// this order's picked rows for skuId whose lot matches skulot.
        /// </summary>
        public string ShippedBySkuNew(string orderId, string skuId, LotAttributeDTO skulot, string airframeCode)
        {
            var order = _repo.Get<shipping_order>(n => n.SHIPPING_ORDER_ID == orderId);
            ShippingProcessor shippingProcessor = _unity.Resolve<ShippingProcessor>();
            SerialService serialService = _unity.Resolve<SerialService>();
            serialService.SetOptions(new SerialOptions() { IsBomShipped = _isBomShipped });
            // With auto-commit off, the processor's changes are persisted only by the
            // _unitofWork.Commit call inside the explicit transaction below.
            shippingProcessor.SetIsAutoCommit(false);
            // The order check runs before the lock is created, so a missing order throws before
            // any lock exists and skips the error log.
            if (order is null) {
                throw new BusinessException($"Shipping order {orderId} does not exist");
            }

            serialService.SetProcessData(orderId, null, null, skuId);
            int airframeShippedQty = GetShippedQtyByAirframeCode(airframeCode);

            // The lock is keyed by order and SKU with RetryOneTimes. Lock() is called inside the
            // try, so the finally block disposes it even when locking itself throws.
            var quantumLock = QuantumLockManagerProxy.GetQuantumLockManager(SCM.WMS7.DTO.LockformerType.Shipping, orderId, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId);
            try
            {
                var now = DateTime.Now;
                quantumLock.SetWhId(_whModel.WH_GID);
                quantumLock.Lock();
                // These statuses, together with a zero or null PICKED_QTY, remove a row from the
                // candidates below.
                var invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
                // Only rows that have a picked quantity and are not cancelled or closed are
                // candidates. They are matched by order, owner and SKU.
                var orderPickDetails = _repo.GetByQuery<shipping_pick_detail>(
                    n => n.SHIPPING_ORDER_ID == orderId
                    && n.OWNER_ID == order.OWNER_ID
                    && n.SKU_ID == skuId
                    && !invalidStatus.Contains(n.ORDER_STATUS_SC)
                    && n.PICKED_QTY > 0
                    );
                try
                {

                    // Worked example: airframe quantity 5 and matching rows picked 3 and 4 give
                    // {row1: 3, row2: 2}. A quantity of 0 gives an empty dictionary.
                    shippingProcessor.SetProcessData(GetShipPickQtys(orderPickDetails, skulot, airframeShippedQty));
                    LogEx.LogInfo($"ShippedBySkuNew-GeneratePickInfo:{(DateTime.Now - now).TotalMilliseconds}ms");
                    // The transaction wraps both the processor's work and the unit-of-work commit,
                    // so either all of it is saved or none is.
                    using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            //所有数据需要一起提交
                            shippingProcessor.OnlyFlagExceute(orderId);
                            LogEx.LogInfo($"ShippedBySkuNew-OnlyFlagExceute:{(DateTime.Now - now).TotalMilliseconds}ms");

                            // The unit of work saves into the still-open transaction first. If
                            // transaction.Commit then fails, the catch below rolls everything
                            // back.
                            _unitofWork.Commit(true);
                            transaction.Commit();
                            LogEx.LogInfo($"ShippedBySkuNew-数据提交耗时{(DateTime.Now - now).TotalMilliseconds}ms");
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                // A failed rollback is only logged at debug level, so the original
                                // exception is the one rethrown.
                                transaction.Rollback();
                            }
                            catch (Exception exrb)
                            {
                                LogEx.LogDebug(exrb.Message);
                            }
                            LogExExt.LogError(e);
                            // Rethrowing hands the error to the outer catch, which writes the
                            // operation error log and wraps the message.
                            throw;
                        }

                    }

                    WebApiResult runRes = new WebApiResult() { EXEC_RESULT = "Y", ID = orderId, AVAILABLE_QTY = shippingProcessor.PickDetails.Sum(n => n.PICKED_QTY) };
                    // IS_FINISHED is set only when nothing was picked for this call. It is "true"
                    // when no row of the order, for any SKU, still has PICKED_QTY above 0, and
                    // "false" otherwise.
                    if (runRes.AVAILABLE_QTY == 0)
                    {
                        runRes.IS_FINISHED = (!_repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == orderId && n.PICKED_QTY > 0).Any()).ToString().ToLower();
                    }
                    return runRes.Serialize();
                }
                catch (Exception ex)
                {
                    // Reset runs before the error log is written through the same _unitofWork.
                    _unitofWork.Reset();
                    now = DateTime.Now;
                    var exstr = ex.Message;
                    CommonMethod.OrderOperationErrorLog(new operation_error_log()
                    {
                        OPEARTION_MODULE = "RF发货",
                        OPEARTION_FUNCTION = "一般发货",
                        OPEARTION_INTERFACE_NAME = "ScanSerialAndShippedBySku",
                        OPERATION_DEVICE_TYPE = EnumOperationDeviceType.RF.ToString(),
                        OPERATION_ERROR_CONTENT = exstr,
                        OPERATION_NAME = "出库订单".R(),
                        OPERATION_TYPE = "SHIPPING_ORDER",
                        ORDER_ID = orderId
                    }, _unity, _unitofWork, _whModel.WH_GID);
                    LogEx.LogInfo($"ScanSerialAndShippedBySku-写错误日志耗时{(DateTime.Now - now).TotalMilliseconds}ms");
                    // Only the message is carried forward. The full exception from a failed
                    // transaction was already logged by LogExExt.LogError.
                    throw new BusinessException(exstr);
                }
            }
            finally
            {
                quantumLock?.Dispose();
            }
        }

        /// <summary>
        /// Ships by scanning serialNo. The scanned serials decide which pick rows are shipped, and
        /// their serial records are processed in the same transaction as the shipment.
        /// </summary>
        public string ScanSerialAndShippedBySku(string orderId, string skuId, LotAttributeDTO skuLot, string serialNo, string checkCode, bool isAssignSerialShip)
        {
            var quantumLock = QuantumLockManagerProxy.GetQuantumLockManager(SCM.WMS7.DTO.LockformerType.Shipping, orderId, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId);
            try
            {
                var now = DateTime.Now;
                quantumLock.SetWhId(_whModel.WH_GID);
                quantumLock.Lock();
                ShippingProcessor shippingProcessor = _unity.Resolve<ShippingProcessor>();
                WaveSerialShippedService serialService = _unity.Resolve<WaveSerialShippedService>();
                // IsDirectyShipped and IsRedirectedPickShipped make the scan service produce the
                // redirected pick details that are saved later in this method.
                serialService.SetOptions(new SerialOptions() { IsDirectyShipped = true, JudgeSerialUniqueMode = _judgeSerialUniqueMode, IsBomShipped = _isBomShipped, IsRedirectedPickShipped = true });

                serialService.SetProcessData(orderId, null, null, skuId);
                try
                {
                    // Scan runs before any BOM check or database write, so an invalid serial
                    // throws straight into the error-log path.
                    serialService.Scan(serialNo, skuLot.SKU_PROPERTY, checkCode, false, isAssignSerialShip);
                    //上架bom校验，复用发货过站数据。
                    if (_isBomShipped)
                    {
                        // LOT_ATTR01 of the scanned lot is used as the BOM SKU id. SetIsBomShipped
                        // then re-evaluates _isBomShipped, so the inner test can be false even
                        // though the outer one was true.
                        _bomSkuId = skuLot.LOT_ATTR01;
                        SetIsBomShipped();
                        if (_isBomShipped)
                        {
                            CheckBom();
                            // The BOM quantity check gets the summed PACK_QTY of the scanned
                            // serials, with a null PACK_QTY counted as 0.
                            CheckBomQty(serialService.SerialQuery.SerialList.Sum(n => n.PACK_QTY.GetValueOrDefault()));
                        }
                    }

                    LogEx.LogInfo($"ScanSerialAndShippedBySku-Scan:{(DateTime.Now - now).TotalMilliseconds}ms");
                    // The pick info comes from the scan result and is passed to the processor and
                    // later to ProcessSerial, so both work on the same rows.
                    var pickInfo = serialService.GeneratePickInfo();
                    LogEx.LogInfo($"ScanSerialAndShippedBySku-GeneratePickInfo:{(DateTime.Now - now).TotalMilliseconds}ms");
                    shippingProcessor.SetIsAutoCommit(false);
                    shippingProcessor.SetProcessData(pickInfo);
                    using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            //所有数据需要一起提交
                            shippingProcessor.OnlyFlagExceute(orderId);
                            LogEx.LogInfo($"ScanSerialAndShippedBySku-OnlyFlagExceute:{(DateTime.Now - now).TotalMilliseconds}ms");
                            // The redirected pick rows and the serial processing are staged after
                            // the flagging, so they are committed in the same transaction as the
                            // shipment.
                            _unitofWork.DataContext.temp_redirected_pick_detail.AddRange(serialService._processRedirectedPickDetails);
                            serialService.ProcessSerial(serialNo, skuLot.SKU_PROPERTY, checkCode, pickInfo);
                            _unitofWork.Commit(true);
                            transaction.Commit();
                            LogEx.LogInfo($"ScanSerialAndShippedBySku-数据提交耗时{(DateTime.Now - now).TotalMilliseconds}ms");
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                transaction.Rollback();
                            }
                            catch (Exception exrb)
                            {
                                LogEx.LogDebug(exrb.Message);
                            }
                            LogExExt.LogError(e);
                            throw;
                        }

                    }

                    // The reported quantity here comes from the scan service's pick details, not
                    // from the processor's.
                    WebApiResult runRes = new WebApiResult() { EXEC_RESULT = "Y", ID = orderId, AVAILABLE_QTY = serialService.PickDetails.Sum(n => n.PICKED_QTY) };
                    if (runRes.AVAILABLE_QTY == 0)
                    {
                        runRes.IS_FINISHED = (!_repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == orderId && n.PICKED_QTY > 0).Any()).ToString().ToLower();
                    }
                    return runRes.Serialize();
                }
                catch (Exception ex)
                {
                    _unitofWork.Reset();
                    now = DateTime.Now;
                    var exstr = ex.Message;
                    CommonMethod.OrderOperationErrorLog(new operation_error_log()
                    {
                        OPEARTION_MODULE = "RF发货",
                        OPEARTION_FUNCTION = "一般发货",
                        OPEARTION_INTERFACE_NAME = "ScanSerialAndShippedBySku",
                        OPERATION_DEVICE_TYPE = EnumOperationDeviceType.RF.ToString(),
                        OPERATION_ERROR_CONTENT = exstr,
                        OPERATION_NAME = "出库订单".R(),
                        OPERATION_TYPE = "SHIPPING_ORDER",
                        ORDER_ID = orderId
                    }, _unity, _unitofWork, _whModel.WH_GID);
                    LogEx.LogInfo($"ScanSerialAndShippedBySku-写错误日志耗时{(DateTime.Now - now).TotalMilliseconds}ms");
                    throw new BusinessException(exstr);
                }
            }
            finally
            {
                quantumLock?.Dispose();
            }
        }

        /// <summary>
        /// The pick rows a scan ships, in the dictionary form the shipping processor takes: qty units
        /// taken in list order from the picked rows whose lot has every non-empty attribute of skuLot,
        /// each row up to its PICKED_QTY.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> GetShipPickQtys(List<shipping_pick_detail> picks, LotAttributeDTO skuLot, decimal qty)
        {
            // Attributes for every lot in the candidate rows are loaded in one query and indexed
            // by LOT.
            var lotIds = picks.Select(p => p.LOT).Distinct().ToList();
            var lotAttrs = _repo.GetByQuery<lot_attribute>(l => lotIds.Contains(l.LOT)).ToDictionary(l => l.LOT);
            // The filter keeps only the properties of LotAttributeDTO that also exist by name on
            // lot_attribute and hold a non-null, non-empty value. A null skuLot gives an empty
            // filter, so every row matches.
            var lotProps = (skuLot == null ? new System.Reflection.PropertyInfo[0] : typeof(LotAttributeDTO).GetProperties())
                .Select(p => new { Prop = typeof(lot_attribute).GetProperty(p.Name), Value = p.GetValue(skuLot) })
                .Where(p => p.Prop != null && p.Value != null && !(p.Value is string v && v.Length == 0)).ToList();
            var result = new Dictionary<shipping_pick_detail, decimal>();
            foreach (var pick in picks)
            {
                if (qty <= 0)
                    break;
                // When filters exist, a row whose lot has no lot_attribute record is skipped.
                // Values are compared with object.Equals, so a match needs equal values of the
                // same runtime type.
                if (lotProps.Any() && (!lotAttrs.TryGetValue(pick.LOT, out var attr) || lotProps.Any(p => !Equals(p.Prop.GetValue(attr), p.Value))))
                    continue;
                // A null PICKED_QTY counts as 0, and such a row is still added with 0. With qty 5
                // and rows picked 3, null and 4, the result is 3, 0 and 2.
                var take = Math.Min(qty, pick.PICKED_QTY ?? 0);
                result.Add(pick, take);
                qty -= take;
            }
            return result;
        }
    }
}
