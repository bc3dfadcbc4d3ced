/*
 * Ships one SKU of a shipping order from an RF scan. It runs under a "Shipping" lock keyed by
 * order and SKU. The order, SKU and mode flags go into instance fields before the check, BOM and
 * serial helpers run. A scanned serial (or a typed quantity) becomes a ship quantity, which is
 * optionally narrowed to serials designated on the order lines and capped by the picked quantity.
 * That quantity is then spread over pick rows: one whole row for GS1, greedy filling otherwise,
 * plus BOM components. Each order line is shipped and the order updated inside one ReadCommitted
 * transaction, after which the wave is updated and a JSON result is returned. Any failure resets
 * the unit of work, writes an operation error log and rethrows the message as a BusinessException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using AutoMapper;
using Microsoft.SqlServer.Server;
using RoleManage.Contract;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.Contract.ConvertValue.Utils;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.Constants;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using Wmssd = SCM.WMS7.DTO;

using System.Transactions;
using System.Data;
using Quantum.FrameWorkCore.Conditions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Dapper;
using Microsoft.EntityFrameworkCore;
using System.Data.SqlClient;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.Contract.Log.Utils;
using System.Data.Common;
using RoleManage.Contract.IService.Methods;
using SCM.Contract.Configration.DTO.Query;
using SCM.WMS7.DTO.Api.Serial;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Model.MySqlModels;
using SCM.WMS7.DTO.Api;
using Serial = SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.DTO.Other;
using DetailProcessor = SCM.WMS7.Service.Common.Processor.DetailProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// 扫描序列号并发货-按SKU
        /// 发货数量受实发控制
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="skuId"></param>
        /// <param name="skuLot"></param>
        /// <param name="fromLoc"></param>
        /// <param name="isSerial"></param>
        /// <param name="serialNo"></param>
        /// <param name="scanShippedQtyStr"></param>
        /// <param name="checkCode"></param>
        /// <param name="isAssignSerialShip">是否选择指定序列号发货SOD_UDF9</param>
        /// <returns></returns>
        public string ScanSerialAndShippedBySku(string orderId, string skuId, LotAttributeDTO skuLot, string fromLoc, bool isSerial, string serialNo, string scanShippedQtyStr, string checkCode, bool isAssignSerialShip)
        {
            // Compared with the PACK_QTY of the first GS1 serial to decide whether the
            // box-matching pass runs.
            const int ONE = 1;
            try
            {
                // Only a start time for the per-stage duration logs; it is reset before each timed
                // stage and never affects business data.
                var dt = DateTime.Now;
                // Designated-serial shipping needs serial-controlled goods, so the request is
                // rejected before any lock is taken or data is loaded.
                if (isAssignSerialShip && isSerial == false)
                {
                    throw new BusinessException(C.R("非序列号货品不能指定序列号发货"));
                }
                // Kept in fields because the helper methods called below run on this instance
                // rather than taking these values as arguments.
                _isAssignSerialShip = isAssignSerialShip;
                _skuId = skuId;
                _orderId = orderId;
                // The lock manager is disposed when the using block exits, including when an
                // exception escapes to the outer catch.
                using (var LockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping", orderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId))
                {
                    // The warehouse id is set before Lock(), so the lock is taken for this
                    // warehouse's context.
                    LockManager.SetWhId(_whModel.WH_GID);
                    LockManager.Lock();
                    _order = _repo.GetByID<shipping_order>(_orderId);
                    _ownerId = _order.SKU_OWNER_ID;
                    //检查出库单存在性
                    CheckOrderExist();
                    // The order and ship date are validated before any serial parsing or pick data
                    // is read.
                    CheckRequestShipDate();
                    var pickDetails = new List<shipping_pick_detail>();

                    #region 序列号规则分析
                    // The serial service is given the order, the SKU, the "RF" source and
                    // direct-ship options; Scan and GetPickDetails below depend on this setup.
                    var serialService = _unity.Resolve<SerialService>();
                    serialService.SetOrderParam(_order);
                    serialService.SetProcessData(_order.SHIPPING_ORDER_ID, _order.ORDER_TYPE_SC, _order.OWNER_ID, skuId, "RF");
                    serialService.SetOptions(new SerialOptions() { IsDirectyShipped = true, JudgeSerialUniqueMode = _judgeSerialUniqueMode, IsBomShipped = _isBomShipped });
                    decimal scanShippedQty = 0;
                    // A serial scan ships the summed PACK_QTY of every parsed serial, so one
                    // box-level code can ship several units; otherwise the typed quantity string
                    // is parsed.
                    if (isSerial)//解析序列号
                    {
                        LogEx.LogInfo("ScanSerialAndShippedBySku-1、序列号解析验证开始");
                        serialService.Scan(serialNo, skuLot.SKU_PROPERTY, checkCode);
                        LogEx.LogInfo($"ScanSerialAndShippedBySku-1、序列号解析验证结束,耗时{(DateTime.Now - dt).TotalMilliseconds}ms");
                        _isAllZero = serialService.SerialQuery.IsAllZero;
                        // For example, two parsed serials with PACK_QTY 1 and 10 give 11; a null
                        // sum becomes 0.
                        scanShippedQty = serialService.SerialQuery.SerialList.Sum(n => n.PACK_QTY) ?? 0;
                        TemporaryStorageOrderSerialNo(serialService.AnalyzeSerials);
                    }
                    else
                    {
                        LogEx.LogInfo("ScanSerialAndShippedBySku-1、非序列号解析机身码开始");
                        scanShippedQty = (decimal)ScanShippedQtyAnalysis(scanShippedQtyStr);
                        LogEx.LogInfo($"ScanSerialAndShippedBySku-1、非序列号解析机身码耗时{(DateTime.Now - dt).TotalMilliseconds}ms");
                    }
                    #endregion
                    #region 验证实发是否指定此序列号
                    // All lines of the order; used for the designated-serial lookup, the order
                    // update (Last()) and the response.
                    var orderDetails = _repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID.Equals(orderId));
                    // Uses the non-short-circuit & on two bools, which gives the same result as &&
                    // here.
                    if (this._isAssignSerialShip & isSerial)
                    {
                        dt = DateTime.Now;
                        CheckOrderDetail(orderDetails);
                        // Finds detail UDF rows of this order whose SOD_UDF9 equals one of the
                        // parsed serials.
                        var serialOrderDetail = _repo.GetByQuery<shipping_detail_udf>(n => n.SHIPPING_ORDER_ID.Equals(orderId) && serialService.AnalyzeSerials.Contains(n.SOD_UDF9), true);
                        if (!serialOrderDetail.Any())
                        {
                            throw new BusinessException(C.R($"出库订单{_orderId},解析后的序列号{String.Join(",", serialService.AnalyzeSerials)},指定序列号校验失败"));
                        }
                        // Every parsed serial must match exactly one designated row; for example,
                        // 3 parsed serials with 2 matching rows fails here.
                        if (serialOrderDetail.Count != serialService.AnalyzeSerials.Count)
                        {
                            throw new BusinessException(C.R($"出库订单{_orderId},解析后的序列号{String.Join(",", serialService.AnalyzeSerials)}和指定的序列号不匹配,指定序列号发货失败"));
                        }
                        // Maps each designated serial to the SKU of its order line, matched on
                        // order id and LINE_ID. The first row for a serial wins, and a serial
                        // whose line is not found is left out.
                        serialSku = new Dictionary<string, string>();
                        foreach (var item in serialOrderDetail)
                        {
                            if (!serialSku.ContainsKey(item.SOD_UDF9))
                            {
                                var orderDetail = orderDetails.FirstOrDefault(n => n.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && n.LINE_ID == item.LINE_ID);
                                if (orderDetail != null)
                                {
                                    serialSku.Add(item.SOD_UDF9, orderDetail.SKU_ID);
                                }
                            }
                        }
                        var serialNos = serialSku.Keys.ToList();
                        // The serial list and the serial number list are both narrowed to the
                        // mapped serials, and the quantity is re-summed, so only designated
                        // serials are shipped.
                        serialService.SerialQuery.SerialList = serialService.SerialQuery.SerialList.Where(n => serialNos.Contains(n.SERIAL_NO)).ToList();
                        serialService.SerialQuery.SERIAL_NO_LIST = serialService.SerialQuery.SERIAL_NO_LIST.Where(n => serialNos.Contains(n)).ToList();
                        scanShippedQty = serialService.SerialQuery.SerialList.Sum(n => n.PACK_QTY) ?? 0;
                        LogEx.LogInfo($"ScanSerialAndShippedBySku-指定序列号发货,验证序列号耗时{(DateTime.Now - dt).TotalMilliseconds}ms");
                    }
                    #endregion
                    #region 验证拣货数量
                    dt = DateTime.Now;
                    // canShippedQty is the total picked over the rows matching the lot property; 0
                    // means nothing picked matches, reported as a SKU_PROPERTY mismatch.
                    pickDetails = serialService.GetPickDetails(skuLot.SKU_PROPERTY);
                    var canShippedQty = pickDetails.ToList().Sum(n => n.PICKED_QTY) ?? 0;
                    if (canShippedQty == 0)
                    {
                        throw new BusinessException(String.Format("与{0}不符", C.R("SKU_PROPERTY")));
                    }

                    // SetIsBomShipped can clear _isBomShipped for the SKU from LOT_ATTR01, which
                    // is why the flag is tested again before the BOM checks.
                    if (this._isBomShipped)
                    {
                        _bomSkuId = skuLot.LOT_ATTR01;
                        SetIsBomShipped();
                        if (_isBomShipped)
                        {
                            //检查BOM
                            CheckBom();
                            //检查BOM发货数量
                            CheckBomQty(scanShippedQty);
                        }
                    }

                    // For example, scanning 12 when the matching pick rows total 10 fails with
                    // quantity 12 against 10 available.
                    if (scanShippedQty > canShippedQty)
                    {
                        throw new BusinessException(C.R($"发货数量{scanShippedQty.ToString("F0")}大于可发货数量{canShippedQty.ToString("F0")}"));
                    }
                    LogEx.LogInfo($"ScanSerialAndShippedBySku-验证拣货数量耗时{(DateTime.Now - dt).TotalMilliseconds}ms");
                    #endregion
                    #region 构建发运数据
                    // Maps each chosen pick row to the quantity shipped from it; as a Dictionary,
                    // one pick row can be added only once.
                    var shipPickDetails = new Dictionary<shipping_pick_detail, decimal>();

                    //GS1的序列号优先按照整箱匹配拣货数据
                    var isGS1Box = serialService.SerialRule != null && serialService.SerialRule.SERIAL_RULE_ID == "GS1" && isSerial;
                    // GS1 scans are never split: the whole quantity must come from a single pick
                    // row.
                    if (isGS1Box)
                    {
                        dt = DateTime.Now;
                        // Only the first parsed serial's PACK_QTY is checked; a unit-level code
                        // (PACK_QTY 1) tries the box-matching pass first.
                        var sqty = serialService.SerialQuery.SerialList.First().PACK_QTY;
                        if (sqty == ONE)
                        {
                            //箱最小单位等于1,不用管
                            var skuModle = _repo.GetByID<sku>(_order.SKU_OWNER_ID, _skuId);
                            // The level "3" pack quantity is used as the box size, defaulting to 1
                            // when there is no row or its quantity is not positive.
                            var packModel = _repo.Get<pack_detail>(n => n.PACK_ID == skuModle.PACK_ID && n.PACK_LEVEL == "3");
                            var tempBoxQty = 1M;
                            if (packModel != null)
                            {
                                if (packModel.PACK_QTY > 0)
                                {
                                    tempBoxQty = packModel.PACK_QTY.Value;
                                }
                            }
                            foreach (var item in pickDetails)
                            {
                                //先匹配箱
                                var modQty = item.PICKED_QTY % tempBoxQty;
                                if (modQty > 0 && item.PICKED_QTY >= scanShippedQty)
                                {
                                    shipPickDetails.Add(item, scanShippedQty);
                                    scanShippedQty = 0;
                                    break;
                                }
                            }
                        }
                        // Fallback for both GS1 cases: the first pick row that alone covers the
                        // whole scanned quantity.
                        if (shipPickDetails.Keys.Count == 0)
                        {
                            foreach (var item in pickDetails)
                            {
                                if (item.PICKED_QTY >= scanShippedQty)
                                {
                                    shipPickDetails.Add(item, scanShippedQty);
                                    scanShippedQty = 0;
                                    break;
                                }
                            }
                        }
                        if (shipPickDetails.Keys.Count == 0)
                        {
                            // scanShippedQty is still the full scanned quantity here, since
                            // nothing was allocated.
                            throw new BusinessException(C.R($"GS1解析后,发货数量{scanShippedQty.ToString("F0")}大于单条拣货明细可发货数量"));
                        }
                        LogEx.LogInfo($"ScanSerialAndShippedBySku-GS1序列号规则-构建发货信息耗时{(DateTime.Now - dt).TotalMilliseconds}ms");

                    }
                    else
                    {
                        dt = DateTime.Now;
                        // Greedy allocation in pick-row order. For example, a scan of 15 over rows
                        // picked 10 and 8 ships 10 from the first and 5 from the second, then
                        // stops. The earlier cap keeps the remainder at 0 after the loop.
                        foreach (var item in pickDetails)
                        {
                            if (scanShippedQty > 0)
                            {
                                var currPickedQty = CommonMethod.GetDecValue(item.PICKED_QTY);
                                if (scanShippedQty >= currPickedQty)
                                {
                                    scanShippedQty = CommonMethod.GetDecReduce(scanShippedQty, currPickedQty);
                                }
                                else
                                {
                                    currPickedQty = scanShippedQty;
                                    scanShippedQty = CommonMethod.GetDecReduce(scanShippedQty, currPickedQty);
                                }
                                shipPickDetails.Add(item, currPickedQty);

                                if (scanShippedQty == 0)
                                {
                                    break;
                                }
                            }
                        }
                        LogEx.LogInfo($"ScanSerialAndShippedBySku-构建发货信息耗时{(DateTime.Now - dt).TotalMilliseconds}ms");
                    }
                    // Each non-main component (IS_MAIN_CONPONENT "N") needs BOM_QTY × _bomQty
                    // units, for example 2 × 3 = 6. These are allocated greedily from that
                    // component's rows in _pickDetails, built by BuildPickDetailForBom; a
                    // component with no pick rows fails.
                    if (_isBomShipped)
                    {
                        //主要子件包含自己
                        BuildPickDetailForBom(new string[] { _bomSkuId });
                        var bomDetailInfo = BomDetails.Where(n => n.IS_MAIN_CONPONENT == "N").ToList();
                        foreach (var currentSkuBom in bomDetailInfo)
                        {
                            scanShippedQty = CommonMethod.GetDecMultiply(currentSkuBom.BOM_QTY, _bomQty);
                            var tempPickData = _pickDetails.Where(n => n.SKU_ID == currentSkuBom.COMPONENT_SKU_ID).ToList();
                            if (!tempPickData.Any())
                            {
                                throw new BusinessException(C.R($"套装{_bomId},非主要子件{currentSkuBom.COMPONENT_SKU_ID},拣货数据不存在"));
                            }

                            foreach (var item in tempPickData)
                            {
                                if (scanShippedQty > 0)
                                {
                                    var currPickedQty = CommonMethod.GetDecValue(item.PICKED_QTY);
                                    if (scanShippedQty >= currPickedQty)
                                    {
                                        scanShippedQty = CommonMethod.GetDecReduce(scanShippedQty, currPickedQty);
                                    }
                                    else
                                    {
                                        currPickedQty = scanShippedQty;
                                        scanShippedQty = CommonMethod.GetDecReduce(scanShippedQty, currPickedQty);
                                    }
                                    shipPickDetails.Add(item, currPickedQty);

                                    if (scanShippedQty == 0)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Evaluated before the transaction; when true, serial records are not
                    // processed after shipping.
                    bool isNoCheckSerial = IsNoCheckSerial();


                    var shippingProcessor = _unity.Resolve<ShippingProcessor>();
                    var orderDetailProcessor = _unity.Resolve<DetailProcessor.ShippingProcessor>();
                    var histories = new List<shipping_detail_history>();
                    // All shipping and order writes share this ReadCommitted transaction on the
                    // unit of work's database context.
                    using (var trans = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            #region 发货处理
                            dt = DateTime.Now;
                            // Pick rows are grouped by order line (ORDER_LINE_ID.Value assumes it
                            // is set). groupShippedQty is the total over every line, BOM
                            // components included.
                            var groupNos = shipPickDetails.Keys.GroupBy(n => n.ORDER_LINE_ID).ToDictionary(p => p.Key, p => p.ToList());
                            var groupShippedQty = shipPickDetails.Values.Sum(n => n);
                            // Each order line is shipped separately with only its own pick rows,
                            // and the history rows produced by each run are collected for serial
                            // processing.
                            foreach (var item in groupNos)
                            {
                                var details = shipPickDetails.Where(n => n.Key.ORDER_LINE_ID == item.Key.Value).ToDictionary(p => p.Key, p => p.Value);
                                shippingProcessor.SetProcessData(orderId, item.Key.Value, true, false, _order);
                                shippingProcessor.SetPickDetails(details);
                                shippingProcessor.Exceute(item.Value);
                                histories.AddRange(shippingProcessor.Histoies);
                            }
                            LogEx.LogInfo($"ScanSerialAndShippedBySku-发货耗时{(DateTime.Now - dt).TotalMilliseconds}ms");
                            #endregion
                            #region 更新订单
                            dt = DateTime.Now;

                            // The order-level update runs once, through the last detail row, with
                            // the total shipped across all lines in this request.
                            orderDetailProcessor.Init(orderDetails.Last());
                            orderDetailProcessor.SetShippingQty(groupShippedQty);//这次提交的发货数量
                            orderDetailProcessor.UpdateOrder();
                            LogEx.LogInfo($"ScanSerialAndShippedBySku-更新订单数量及状态耗时{(DateTime.Now - dt).TotalMilliseconds}ms");
                            // Serial records are processed only for serial scans that are not
                            // exempt, and only with histories of the scanned SKU, so BOM component
                            // histories are excluded.
                            if (!isNoCheckSerial && isSerial && histories.Any())
                            {
                                ProcessSerial(serialService, serialNo, skuLot.SKU_PROPERTY, checkCode,
                                           histories.Where(n => n.SKU_ID == _skuId).ToList());
                            }
                            dt = DateTime.Now;
                            //历史记录提交在前:Sql Exception User canceled task;先提交历史,然后提交订单表数据
                            //rf和web的实发最大值可能不一样，此值不应改变订单的实发时间
                            _order.ACTUAL_SHIP_DATE = _repo.GetByQuery<shipping_detail_history>(n => n.SHIPPING_ORDER_ID == _orderId).Max(n => n.SHIPPED_DATE);
                            // Pending unit-of-work changes are saved inside the open transaction
                            // first; trans.Commit then makes them permanent.
                            _unitofWork.Commit();
                            trans.Commit();

                            LogEx.LogInfo($"ScanSerialAndShippedBySku-数据提交耗时{(DateTime.Now - dt).TotalMilliseconds}ms");
                            #endregion
                        }
                        catch (Exception ex)
                        {
                            // Everything written in this transaction is rolled back; only the
                            // message is carried on, and the outer catch logs it and rethrows it.
                            trans.Rollback();
                            throw new BusinessException(ex.Message);
                        }
                    }
                    #endregion
                    #region online status
                    dt = DateTime.Now;
                    // Runs after the commit, so a failure here is logged and rethrown by the outer
                    // catch while the shipment stays committed.
                    UpdateWaveInfo();
                    LogEx.LogInfo($"ScanSerialAndShippedBySku-更新波次单耗时{(DateTime.Now - dt).TotalMilliseconds}ms");
                    #endregion
                    #region 返回给RF数据
                    // Translates the order status code to display text; when the dictionary is
                    // null, the raw code is returned instead.
                    var orderStatusDic = CommonMethod.GetSysCodeDictonary("OrderStatus", _unity);//订单--状态 汉语转换
                    var resultMsg = new WebApiResult
                    {
                        EXEC_RESULT = "Y",
                        ID = orderId,
                        STATUS = _order.ORDER_STATUS_SC.ToString(),
                        DETAIL_STATUS = orderDetails.Select(s => s.ORDER_STATUS_SC).Distinct().OrderBy(o => o).Select(s => s.ToString()).ToList(),
                        CHN_STATUS = orderStatusDic == null ? _order.ORDER_STATUS_SC.ToString() : orderStatusDic[_order.ORDER_STATUS_SC.ToString()],
                        QTY = orderDetails.Sum(n => n.SHIPPED_QTY).ToString(),
                        NEXT_LOC = "",
                    };
                    // The RF client receives the result as a JSON string.
                    return resultMsg.JsonSerializer(false);
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // The unit of work is reset before the error log is written through it, so the
                // failed request's pending changes are not saved with the log.
                UnitOfWorkExtension.Reset(_unitofWork);
                //记录错误日志
                var tempBeginDate = DateTime.Now;
                var tempErrorMsg = ex.Message;
                CommonMethod.OrderOperationErrorLog(new operation_error_log()
                {
                    OPEARTION_MODULE = "RF发货",
                    OPEARTION_FUNCTION = "一般发货",
                    OPEARTION_INTERFACE_NAME = "ScanSerialAndShippedBySku",
                    OPERATION_DEVICE_TYPE = EnumOperationDeviceType.RF.ToString(),
                    OPERATION_ERROR_CONTENT = tempErrorMsg,
                    OPERATION_NAME = C.R("出库订单"),
                    OPERATION_TYPE = "SHIPPING_ORDER",
                    ORDER_ID = orderId
                }, _unity, _unitofWork, _whModel.WH_GID);
                LogEx.LogInfo($"ScanSerialAndShippedBySku-写错误日志耗时{(DateTime.Now - tempBeginDate).TotalMilliseconds}ms");

                // The caller always receives a BusinessException carrying the original message,
                // whatever exception type was thrown inside.
                throw new BusinessException(tempErrorMsg);
            }
        }


    }
}
