using Quantum.FrameWorkCore;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using SCM.Contract.Common.EFEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Utilty.Extensions;
using SCM.WMS7.DTO.Api.Jalvavia;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI;
using System;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.Contract.Common.Common;
using static SCM.WMS7.Service.Common.CommonMethod;
using SCM.WMS7.DTO.Api.JalvaviaFdc;
using Quantum.Service.Logging;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.TaskHelp;
using Quantum.FrameWorkCore.Log;
using Microsoft.Extensions.DependencyInjection;
using SCM.WMS7.Model;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Api;

using SCM.WMS7.DB.Processor.DataBases;
// using static SCM.WMS7.Service.Common.CommonMethod.StockupPickInfo; - no such type in the tree (CommonMethod declares no StockupPickInfo)
using SCM.WMS7.Service.Common.Cache;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using FunctionStatusProxyService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JalvaviaService : BaseService, IJalvaviaService
    {
		#region 集货请求
#if CANNOT_COMPILE // never called; SendDeviceInteractiveStockupTask (the device task send) is written nowhere in the tree
		/// <summary>
		/// sync 开始集货生成波次分配和库存分配 
		/// </summary>
		/// <param name="waveId"></param>
		/// <param name="toLpnIds"></param>
		/// <returns></returns>
		public List<SyncResult> SendStockupTask(string waveId, List<string> toLpnIds)
        {
            // Resolves the wave's shipping orders first, so that stockup details are matched by
            // order rather than by a wave column. Only details still in status New are sent; if
            // none match any requested container, the whole call fails with a business exception
            // before any lock is taken.
            var orderIds = _repo.GetQueryableByQuery<shipping_order>(n => n.WAVE_ID == waveId).Select(x => x.SHIPPING_ORDER_ID).ToList();
            //检查数据
            var stockups = _repo.GetQueryableByQuery<shipping_stockup_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && toLpnIds.Contains(n.TO_LPN_ID) && n.STOCKUP_STATUS_SC == OrderStockupStatus.New).ToList();
            if (!stockups.Any())
            {
                throw new BusinessException("无开放状态备货明细");
            }
            var shippingContainers = _repo.GetQueryableByQuery<shipping_container>(n => toLpnIds.Contains(n.SHIPPING_CONTAINER_ID)).ToList();
            
            var results = new List<SyncResult>();
            // Commits are held back until a container's task is sent successfully. Each successful
            // container is then committed on its own, so a later failure does not undo earlier
            // sends.
            var unitOfWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            unitOfWorkWrap.ProhibitCommit();
            
            // Every requested container is locked before any task is built, and the locks are held
            // until the whole loop ends. A container already being handled by another caller
            // therefore blocks this call instead of interleaving with it.
            using (QuantumLockManagerProxy lockproxy = QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerPick", null, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes)) { 
            lockproxy.SetWhId(CommonMethod.GetWhGid(_unity));
            foreach (var item in toLpnIds)
            {
                lockproxy.Init(item, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                lockproxy.Lock();
            }

            var requestDtoV2 = new DeviceInteractiveTaskRequestDTO
            {
                Options = new DeviceInteractiveTaskOptions { }
            };
            var toLpnId = string.Empty;
            // Each container gets its own result. Failed checks add an error entry and skip to the
            // next container rather than aborting the batch.
            foreach (var grouping in stockups.GroupBy(n=>n.TO_LPN_ID))
            {
                toLpnId = grouping.Key;
                var shippingContainer = shippingContainers.FirstOrDefault(n=>n.SHIPPING_CONTAINER_ID==toLpnId);
                if (shippingContainer == null || shippingContainer.STATUS != ShippingContainerStatus.New)
                {
                    results.Add(new SyncResult { IS_OK= YesOrNo.No, DATA_ID= toLpnId, ERROR_MSG=C.R("SHIPPING_CONTAINER")+toLpnId+",数据不存在或已删除"});
                    continue;
                }
                // SCONTAINER_UDF1 marks that the task was already issued, so repeating the call
                // does not send the same container to the device twice.
                if(shippingContainer.SCONTAINER_UDF1 == YesOrNo.Yes)
                {
                    results.Add(new SyncResult { IS_OK = YesOrNo.No, DATA_ID = toLpnId, ERROR_MSG = C.R("SHIPPING_CONTAINER") + toLpnId + ",任务已发放，不需要再次发放" });
                    continue;
                }
                if(shippingContainer.PICK_MODE != "40")
                {
                    results.Add(new SyncResult { IS_OK = YesOrNo.No, DATA_ID = toLpnId, ERROR_MSG = C.R("SHIPPING_CONTAINER") + toLpnId + ",拣货模式非料箱拣货" });
                    continue;
                }
                var stockupDetailDTOs = grouping.ToList();
                if (stockupDetailDTOs.Any(n=>n.RELEASE_STATUS != "20"))
                {
                    results.Add(new SyncResult { IS_OK = YesOrNo.No, DATA_ID = toLpnId, ERROR_MSG = C.R("SHIPPING_CONTAINER") + toLpnId + ",存在未发放状态数据" });
                    continue;
                }
                // The device needs a goods name, so the SKU id is used when SKU_NAME is empty.
                // This only changes tracked entities; it is saved only if the container's send
                // succeeds and commits.
                foreach (var model in stockupDetailDTOs) //server 货品名称
                {
                    if (string.IsNullOrEmpty(model.SKU_NAME))
                    {
                        model.SKU_NAME = model.SKU_ID;
                    }
                }
                var syncToLPNId = SendDeviceInteractiveStockupTask(requestDtoV2, toLpnId, stockupDetailDTOs);
                // An empty returned id means the device did not accept the task. The container is
                // then left unmarked, so it can be sent again later.
                if (!string.IsNullOrEmpty(syncToLPNId))
                {
                    shippingContainer.SCONTAINER_UDF1 = YesOrNo.Yes; //变更状态为已下发
                    unitOfWorkWrap.ResetCommit();
                    unitOfWorkWrap.Commit();
                    results.Add(new SyncResult { IS_OK = YesOrNo.Yes, DATA_ID = toLpnId });
                }
                else
                {
                    results.Add(new SyncResult { IS_OK = YesOrNo.No, DATA_ID = toLpnId, ERROR_MSG = C.R("SHIPPING_CONTAINER") + toLpnId + ",任务发送失败" });
                }
            }
            }

            // Runs after the locks are released, so event generation does not lengthen the lock
            // hold time.
            SendEventLog();
            return results;
        }
#endif

        //异步发送事件通知消息
#if CANNOT_COMPILE // called only by the uncalled SendStockupTask and WholeLpnStockupPick (both left out); generateEventLogBasedOnCsv is written nowhere in the tree
        private void SendEventLog()
        {
            //异步任务
            new TaskContextWithWh(_unity).RunAsync(task =>
            {
                generateEventLogBasedOnCsv(task);
            });
        }
#endif
        #endregion

        #region 整箱料箱拣货
#if CANNOT_COMPILE // never called; ShippingContainerPicked, CommonMethod.CreateStockupUErp and BatchSendInventoryByLoc/BySku are written nowhere in the tree
        /// <summary>
        /// 整箱/料箱拣货
        /// </summary>
        /// <param name="taskInfos"></param>
        /// <returns></returns>
        public List<SyncResult> WholeLpnStockupPick(List<StockupTaskDetailDTO> taskInfos)
        {
            // Start time for the cumulative timing logs below; each log shows milliseconds elapsed
            // since the call began, not per step.
            var dt=DateTime.Now;
            var results = new List<SyncResult>();
            // Entries without a container or with a picked quantity of zero or less are dropped
            // silently. A null list and a fully filtered list get the same "empty" error.
            taskInfos = taskInfos?.Where(n => !string.IsNullOrEmpty(n.toLpnId)&&n.pickedQty>0)?.ToList();
            if (taskInfos == null || !taskInfos.Any())
            {
                results.Add(new SyncResult
                {
                    IS_OK = YesOrNo.No,
                    ERROR_MSG = "数据不能为空"
                });
                return results;
            }
            var waveIds = taskInfos.Select(n => n.waveId).Distinct().ToList();
            // All tasks in one call must belong to a single wave, because stockup details are
            // queried by that one wave id.
            if(waveIds.Count != 1)
            {
                results.Add(new SyncResult
                {
                    IS_OK = YesOrNo.No,
                    ERROR_MSG = "波次单不能"
                });
                return results;
            }
            var waveId = waveIds.First();
            var toLpnIds= taskInfos.Select(n=>n.toLpnId).Distinct().ToList();
            //使用量子锁控制同一时间只有一个人或者一台设备在分拣
                using(QuantumLockManagerProxy lockproxy = QuantumLockManagerProxy.GetQuantumLockManager("ShippingStockupConfirmPick", null, null, QuantumLockManagerProxy.LockCondition.NoWait))
                {
                    lockproxy.SetWhId(CommonMethod.GetWhGid(_unity));
                // NoWait locking on every container: if another person or device is picking one of
                // them, locking fails at once instead of queuing.
                foreach (var toLpnId in toLpnIds) { lockproxy.Init(toLpnId, null, QuantumLockManagerProxy.LockCondition.NoWait); lockproxy.Lock(); }
                    //检查数据
                var stockupDetails = _repo.GetByQuery<shipping_stockup_detail>(n => toLpnIds.Contains(n.TO_LPN_ID) && n.WAVE_ID == waveId).ToList();
                if (!stockupDetails.Any())
                {
                    results.Add(new SyncResult
                    {
                        IS_OK = YesOrNo.No,
                        ERROR_MSG = "无需要处理的数据"
                    });
                    return results;
                }
                var shippingContainers = _repo.GetByQuery<shipping_container>(n => toLpnIds.Contains(n.SHIPPING_CONTAINER_ID)).ToList();
                Quantum.FrameWorkCore.Log.LogEx.LogInfo($"查询容器，耗时:{(DateTime.Now-dt).TotalMilliseconds}ms");
                shipping_container shippingContainer = null;
                // Owner comes from the first detail only, so inventory and the system setting are
                // resolved as if every container in the call had the same owner.
                var ownerId = stockupDetails.First().OWNER_ID;
                var cacheSysSetting = _unity.Resolve<CacheSysSetting>();
                
                isFilterInventoryBySkuLotattribute = cacheSysSetting.IsSettingSwitchOn("SYS-Jalvavia-10004", ownerId);
                var skuIds = stockupDetails.Select(n => n.SKU_ID).Distinct().ToList();
                var locs = stockupDetails.Select(n => n.LOC).Distinct().ToList();
                    // Inventory is loaded once for all locations and SKUs in the call and shared
                    // across containers, so picks on an earlier container reduce what later
                    // containers see within the same list.
                    var inventories = _repo.GetQueryableByQuery<vinventory>(n => locs.Contains(n.LOC) && n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID) && n.AVAILABLE_QTY > 0, true).ToList();
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo($"查询库存，耗时:{(DateTime.Now - dt).TotalMilliseconds}ms");
                    //client 2.0 料箱逐箱回传
                    var finished = false;
                    foreach (var toLpnId in toLpnIds)
                {
                    var stockupDetailDTOs =
                        stockupDetails.Where(n => n.TO_LPN_ID == toLpnId).ToList();
                    shippingContainer = shippingContainers.FirstOrDefault(n => n.SHIPPING_CONTAINER_ID == toLpnId);
                    // These checks run outside the try block, so a failing container throws out of
                    // the whole call instead of producing an error result. Containers already
                    // committed before it stay committed.
                    CheckShippingContainer(shippingContainer, toLpnId);
                    var stockupTaskDetailDTOs = taskInfos.Where(n => n.toLpnId == toLpnId).ToList();
                    CheckStockupDetail(stockupDetailDTOs, stockupTaskDetailDTOs);
                    try
                    {
                        var planQty = stockupDetailDTOs.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY);//计划数量
                        var realQty = stockupTaskDetailDTOs.Sum(n => n.pickedQty);//实际数量
                        // finished means this call picks exactly the open remainder. For example,
                        // planned 10, already picked 4, reported 6 gives true; reporting 5 gives
                        // false.
                        finished = planQty == realQty;
                        #region 拣货
                        var stockupPickInfo = GenerateStockupPickInfo(stockupDetailDTOs, stockupTaskDetailDTOs);
                        Quantum.FrameWorkCore.Log.LogEx.LogInfo($"验证及构建数据，耗时:{(DateTime.Now - dt).TotalMilliseconds}ms");
                        // Reset for each container because StockupPickByLpn reports shortages
                        // through this shared field. A failure entry triggers shortage handling
                        // for this container's details.
                        generatePickDetailBySkuResult = new List<SyncResult>();
                        var pickDetails = StockupPickByLpn(stockupDetailDTOs, stockupPickInfo,inventories);
                        if (generatePickDetailBySkuResult.Any(n => n.IS_OK == YesOrNo.No))
                        {
                            ProcessInvShort(stockupDetailDTOs);
                        }
                        Quantum.FrameWorkCore.Log.LogEx.LogInfo($"StockupPickByLpn，耗时:{(DateTime.Now - dt).TotalMilliseconds}ms");
                        ShippingContainerPicked(pickDetails, shippingContainer, finished);
                        Quantum.FrameWorkCore.Log.LogEx.LogInfo($"ShippingContainerPicked，耗时:{(DateTime.Now - dt).TotalMilliseconds}ms");
                        // Each container is committed separately, so a later container's exception
                        // does not undo earlier ones.
                        this._unitOfWorkWrap.ResetCommit();
                        this._unitOfWorkWrap.Commit();
                        Quantum.FrameWorkCore.Log.LogEx.LogInfo($"Commit，耗时:{(DateTime.Now - dt).TotalMilliseconds}ms");
                        var locIds = stockupDetailDTOs.Select(n => n.LOC).Distinct().ToList();
                        var lpnSkuIds = stockupDetailDTOs.Select(n => n.SKU_ID).Distinct().ToList();
                        //异步任务
                        new TaskContextWithWh(_unity).RunAsync((state, task) =>
                        {
                            QuantumLogger.Instance.GetLogger("ASYNC").Info("start thread", "执行异步任务 WholeLpnStockupPick->RunAsync");
                             var sds = _repo.GetQueryableByQuery<shipping_stockup_detail>(n => n.TO_LPN_ID == toLpnId).OrderBy(x => x.CREATE_TIME).GroupBy(n => n.TO_LPN_ID).First().First();
                             CommonMethod.CreateStockupUErp(sds.SHIPPING_ORDER_ID, this._unity);
                             
                            QuantumLockManagerProxy.BatchSendInventoryByLoc(locIds, _unity);
                            QuantumLockManagerProxy.BatchSendInventoryBySku(lpnSkuIds, _unity);
                            Logger.Info("end thread", "执行异步任务 WholeLpnStockupPick->RunAsync");
						}, waveIds);
                        results.Add(new SyncResult
                        {
                            IS_OK = YesOrNo.Yes,
                            DATA_ID = toLpnId,
                            IsLastCaseId = finished,
                        });
                        #endregion
                    }
                    catch (Exception e)
                    {
                        results.Add(new SyncResult
                        {
                            IS_OK = YesOrNo.No,
                            DATA_ID = toLpnId,
                            ERROR_MSG = e.Message,
                        });
                    }
                }
                Quantum.FrameWorkCore.Log.LogEx.LogInfo($"处理完成，耗时:{(DateTime.Now - dt).TotalMilliseconds}ms");
                    // Event messages are generated in the background once all containers are done,
                    // while the locks are still held.
                    SendEventLog();
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo($"同步W消息到message，耗时:{(DateTime.Now - dt).TotalMilliseconds}ms");
                }
            return results;
        }
#endif
        #endregion



    }
}
