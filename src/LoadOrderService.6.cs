/*
 * Ships load orders one at a time and returns one SyncResult per load id. For each id it takes a
 * named lock and reads the load order into the shared field _loadOrder. It then runs the checks:
 * the order exists, its status, transfer, custom validations, that it has detail shipping orders,
 * and their disease type. Next it ships the eligible shipping orders through BaseInfoService. If
 * no eligible order remains, it marks detail lines, the load order and, for one load mode,
 * containers as Shipped, commits, and sends a shipped message in the background. The check helpers
 * all read _loadOrder, so it must be loaded before any of them runs. A failure for one id resets
 * the unit of work and records an "N" result, and the loop goes on with the next id.
 */
using SCM.WMS7.DTO;
using FunctionStatusProxyService;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extentsions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.Cloud.Dtos;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Decorator;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Api;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.SpecialBusiness;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Transactions;

namespace SCM.WMS7.Service
{
    public partial class LoadOrderService : BaseService, ILoadOrderService, IUdfEntity
    {
        /// <summary>
        /// Results are per load id, with DATA_LINE_ID always "0". A failed id yields IS_OK "N" plus
        /// a formatted message rather than an exception, so callers must inspect each entry.
        /// </summary>
        private List<SyncResult> ShipedByWholeOrder(List<string> loadIds,List<IValidation> customzedValidations)
        {
            var ret = new List<SyncResult>();

            // A null or empty list returns a single failure that carries no DATA_ID, and nothing
            // is locked or logged.
            if(loadIds == null || !loadIds.Any())
            {
                ret.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = "Outbound_001242".R() });
                return ret;
            }

            LogEx.LogInfo($"装车单[{string.Join(",",loadIds)}]发货开始");
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            // The phase timings below are logged with the whole joined id list, not just the
            // current load id. So with ids A and B, every line reads "[A,B]".
            Stopwatch subStopWatch = new Stopwatch();
            subStopWatch.Restart();

            foreach (var loadId in loadIds)
            {
                // The lock is keyed by "LoadShiped" plus the load id and released when the using
                // block disposes it. The expire time of 3600000 ms is one hour.
                using (QuantumLockManagerProxy locker = QuantumLockManagerProxy.GetQuantumLockManager("LoadShiped", loadId,null, QuantumLockManagerProxy.LockCondition.NoWait))
                {
                    locker.SetWhId(CommonMethod.GetWhGid(_unity));
                    locker.SetExpireTime(3600000);
                    try
                    {
                        // Locking sits inside the try, so a failure to lock becomes an "N" result
                        // for this id instead of stopping the loop.
                        locker.Lock();
                        // 得到装车单
                        _loadOrder = _repo.Get<load_order>(n => n.LOAD_ID == loadId);
                       
                        // 检查装车单存在
                        CheckExistOrder();

                        // 检查装车单状态
                        CheckOrderStatus(new[] { LoadOrderStatus.Load.ToString() ,LoadOrderStatus.PartShipped.ToString() });

                        // 检查
                        CheckTransfer(_loadOrder);
                        // 自定义校验规则
                        CheckCustomzedValid(customzedValidations);


                        // 发货单ID列表
                        var shippingOrderIds = _repo.GetQueryableByQuery<load_order_detail>(n => n.LOAD_ID == loadId)
                                                                   .Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
                        // The ids are the distinct SHIPPING_ORDER_IDs of this load's detail lines.
                        // An empty list means the load has no details and throws.
                        CheckShippedOrderExists(shippingOrderIds);
                       
                        // 检查发货单病单状态
                       CheckShippingDiseaseType(shippingOrderIds);

                        // 发货的发货单必须是满足这个条件，发货单已捡货且已捡量>0
                        List<int> statusShippingList =
                            new List<int>() { OrderStatus.Picked,OrderStatus.PartPicked, OrderStatus.PartShipped, OrderStatus.PartOrderLoading,
                                OrderStatus.OrderLoading };
                        // Only shipping orders with TOTAL_PICKED_QTY above zero and a status in
                        // statusShippingList are passed on to order shipping.
                        var acceptOrderList = _repo.GetQueryableByQuery<shipping_order>(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID)
                                                        && p.TOTAL_PICKED_QTY > 0
                                                        && statusShippingList.Contains(p.ORDER_STATUS_SC)).Select(n => n.SHIPPING_ORDER_ID).ToList();

                        subStopWatch.Stop();
                        LogEx.LogInfo($"装车单[{string.Join(",",loadIds)}]查询耗时【{subStopWatch.ElapsedMilliseconds}】");

                        subStopWatch.Restart();

                        #region 订单作业
                        // If no order qualifies, order shipping is skipped, but the flow still
                        // reaches the completeness check and the commit.
                        if (acceptOrderList != null && acceptOrderList.Any())
                        {
                            // 订单作业
                            List<SyncResult> ordRet = _unity.Resolve<BaseInfoService>().ShippingAccordingWithOrder(acceptOrderList);
                            subStopWatch.Stop();
                            LogEx.LogInfo($"装车单[{string.Join(",", loadIds)}]订单发货总耗时【{subStopWatch.ElapsedMilliseconds}】");
                            subStopWatch.Restart();

                            LogEx.LogInfo(("装车单[" + loadId + "]整单发货结果:" +
                                         Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ordRet, false)).R());

                            if (ordRet != null)
                            {
                                // Any "N" from order shipping is turned into one
                                // BusinessException. Its message joins each failure as
                                // DATA_ID[ERROR_MSG], so two failures read "S1[e1],S2[e2]". The
                                // exception is handled by the BusinessException catch below.
                                if (ordRet.Any(p=>p.IS_OK =="N"))
                                {
                                    throw new BusinessException(string.Join(",", ordRet.Where(p => p.IS_OK == "N").Select(p=>p.DATA_ID+"["+p.ERROR_MSG+"]").ToArray()).R());
                                }
                            }
                        }
                        #endregion

                        // Change detection is switched back on if it is off. This lets the status
                        // updates made below be detected when the unit of work commits.
                        if (!_unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled)
                        {
                            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
                        }
                        // 检查发货订单状态、已捡量
                        var checkShippedOrder = _repo.GetQueryableByQuery<shipping_order>(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID)
                                                        && p.TOTAL_PICKED_QTY > 0
                                                        && statusShippingList.Contains(p.ORDER_STATUS_SC));

                        // The load counts as fully shipped only when none of its shipping orders
                        // still meets the picked-and-status filter. Otherwise the commit still
                        // runs, but detail and load statuses stay unchanged.
                        if (!checkShippedOrder.Select(p => p.SHIPPING_ORDER_ID).Any())
                        {
                            // 得到待发货的装车明细
                            var loadOrderDetailList = _repo.GetByQuery<load_order_detail>(n => n.LOAD_ID == loadId, true, false).ToList();
                           
                           // 更新装车明细状态
                            UpdateLoadOrderDetailStatus(loadOrderDetailList, LoadOrderStatus.Shipped);
                            // 更新装车单状态
                            UpdateLoadOrderStatus(_loadOrder,LoadOrderStatus.Shipped);
                            subStopWatch.Stop();
                            LogEx.LogInfo($"装车单[{string.Join(",", loadIds)}]更新装车明细总耗时【{subStopWatch.ElapsedMilliseconds}】");
                            subStopWatch.Restart();

                            // 更新托盘状态
                            if (_loadOrder.LOAD_MODE == "10")
                            {
                                // Container ids are the distinct SHIPPING_CONTAINER_IDs of the
                                // detail lines, updated only when LOAD_MODE is "10".
                                var containerIdList = loadOrderDetailList.Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();

                                if (containerIdList != null && containerIdList.Count > 0)
                                {
                                    UpdateShippingContainerStatus(containerIdList, ShippingContainerStatus.Shipped);
                                }
                            }

                            subStopWatch.Stop();
                            LogEx.LogInfo($"装车单[{string.Join(",", loadIds)}]更新容器总耗时【{subStopWatch.ElapsedMilliseconds}】");
                            subStopWatch.Restart();
                        }

                        // 保存相关对象
                        _unitofWork.Commit(true);
                        // WH_ID is set after the commit and then mapped into the message DTO. The
                        // DTO's LOAD_STATUS_CODE is always set to Shipped, whichever branch ran
                        // above.
                        _loadOrder.WH_ID = whModel.WH_GID;
                        var messageDto = WmsAutoMapper.Mapper.Map<load_order, LoadOrderEditDTO>(_loadOrder);
                        messageDto.LOAD_STATUS_CODE = LoadOrderStatus.Shipped.ToString();

                        // The message is sent through a scoped task with its own resolved context.
                        // The success result below is added without waiting for it.
                        ScopedTask.Run(ctx =>
                        {
                            ctx.Resolve<TMS7.Service.TMS7Service>().MessageLoadOrderShipped(messageDto);
                        });
                        ret.Add(new SyncResult() { WH_ID = string.Empty, DATA_ID = loadId, DATA_LINE_ID = "0", IS_OK = "Y"});
                        OperationLog(new List<string>() { loadId }, "OutboundInfoService_000405", "LOAD_ORDER");
                    }
                    catch (BusinessException ex)
                    {
                        // For message code "LO000001", LOAD_UDF9 is set to "Y" and committed on
                        // its own, before the reset discards everything else.
                        if (ex.MesssageCode == "LO000001")
                        {
                            //将来自任务接口下发的装车单的UDF9标记为无效
                            _loadOrder.LOAD_UDF9 = "Y";
                            this.AutoFillModelData<load_order>(_loadOrder);
                            _repo.Update(_loadOrder);
                            _unitofWork.Commit(true);
                        }

                        // Resetting the unit of work drops pending changes, so the next load id
                        // starts with nothing left over from this one.
                        _unitofWork.Reset();

                        ret.Add(new SyncResult()
                        {
                            WH_ID = string.Empty,
                            DATA_ID = loadId,
                            DATA_LINE_ID = "0",
                            IS_OK = "N",
                            ERROR_MSG = string.Format("Outbound_000070".R(), loadId, ex.Message),
                            ERROR_MSG_CODE = ex.MesssageCode
                        });
                    }
                    catch (Exception ex)
                    {
                        // For all other exceptions the pending changes are discarded the same way.
                        // An EFConcurrencyException has its raw message replaced by a localized
                        // one.
                        _unitofWork.Reset();

                        var error = ex.Message;
                        string errorCode = null;
                        if (ex is EFConcurrencyException)
                        {
                            error = "装车订单正在发货中".R();
                        }

                        if (ex is BusinessException)
                        {
                            errorCode = (ex as BusinessException).MesssageCode;
                        }



                        // ERROR_MSG wraps the load id and the error text in the Outbound_000070
                        // template, and ERROR_MSG_CODE stays null unless a message code was found.
                        ret.Add(new SyncResult()
                        {
                            WH_ID = string.Empty,
                            DATA_ID = loadId,
                            DATA_LINE_ID = "0",
                            IS_OK = "N",
                            ERROR_MSG = string.Format("Outbound_000070".R(), loadId, error),
                            ERROR_MSG_CODE = errorCode
                        });
                    }
                }
            }

            stopWatch.Stop();
            LogEx.LogInfo($"装车单[{string.Join(",", loadIds)}]发货结束,总耗时【{stopWatch.ElapsedMilliseconds}】");
            return ret;
        }
        /// <summary>
        /// 检查发货单列表是否为空
        /// </summary>
        /// <param name="shippingOrderIdList"></param>
        private void CheckShippedOrderExists(List<string> shippingOrderIdList)
        {
            // The error message reads _loadOrder.LOAD_ID, so _loadOrder must already be loaded
            // when this runs.
            if (shippingOrderIdList == null || !shippingOrderIdList.Any())
            {
                throw new BusinessException(("装车单[" + _loadOrder.LOAD_ID + "]明细不存在,请检查!").R());
            }
        }
        /// <summary>
        /// 检查发货单病单状态
        /// </summary>
        /// <param name="OrderIds"></param>
        private void CheckShippingDiseaseType(List<string> OrderIds)
        {
            // Shipping orders are fetched by id. An empty or null DISEASE_TYPE_SC passes, and so
            // does any value other than the two listed.
            var ords = _repo.GetByIDs<shipping_order>(x => x.SHIPPING_ORDER_ID, OrderIds, false);

            foreach (var ord in ords)
            {
                if (!string.IsNullOrEmpty(ord.DISEASE_TYPE_SC))
                {
                    // The comparison ignores case, so "QtyDiff" is rejected too. The first
                    // matching order throws, and its message uses the DiseaseType code's display
                    // name.
                    if ((new List<string>() { "cancelled", "qtydiff" }).Contains(ord.DISEASE_TYPE_SC.ToLower()))
                    {
                        SysCodeSetting setting = new SysCodeSetting("DiseaseType", null);
                        throw new BusinessException(("订单" + ord.SHIPPING_ORDER_ID + setting.GetDetailName(ord.DISEASE_TYPE_SC) + "，相关功能只能操作病单类型为空值的订单").R());
                    }
                }
            }
        }
        /// <summary>
        /// 检查装车单状态
        /// </summary>
        /// <param name="status"></param>
        private void CheckOrderStatus(params string[] status)
        {
            // A Closed load is rejected first, before and regardless of the allowed status list.
            if (_loadOrder.LOAD_STATUS.Equals(CommonStatus.Closed))
            {
                throw new BusinessException($"{_loadOrder.LOAD_ID}," + "VAS_000266".R());
            }
            // An empty status array skips the allowed-status check. When the array is not empty, a
            // status outside it throws. For example, with Load and PartShipped allowed, a load in
            // Shipped status fails, and the message lists both allowed statuses by display name.
            if (status.Length != 0)
            {
                if (!status.Contains(_loadOrder.LOAD_STATUS))
                {
                    SysCodeSetting sys = new SysCodeSetting(SysCodeSetting.LOAD_STATUS, null);
                    throw new BusinessException(string.Format("VAS_000013".R(), string.Join(",", status.Select(n=>sys.GetDetailName(n.ToString()).R()))));
                }
            }
        }

        /// <summary>
        /// 检查自定义校验
        /// </summary>
        /// <param name="customzedValidations"></param>
        private void CheckCustomzedValid(List<IValidation> customzedValidations)
        {
            // A null or empty list is a no-op.
            if (customzedValidations == null || !customzedValidations.Any())
            {
                return;
            }
            // Validations run in list order against the current _loadOrder. The first one that
            // throws stops the rest.
            foreach (var validation in customzedValidations)
            {
                validation.Valid(_loadOrder);
            }
        }
    }
}
