/*
 * Runs wave allocation, SKU-based picking, assignment of wave pick tasks to a user, and
 * pick-completion checks for the CFB service. Allocation resolves its helpers and calls
 * ProhibitCommit on the unit of work. It then takes a warehouse-scoped lock, registers the wave,
 * runs the CFB allocation processor with a prepared-data processor and updates the wave's shipping
 * orders. Finally it commits through AppServiceCommon.Commit, whose callback updates the wave
 * status and starts a background event-log send. Picking and assignment take their own named
 * locks, and the completion checks look for remaining pick detail rows whose status is still New.
 */
using SCM.WMS7.Service.CustomsDeclaration.EVMENIX;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Logger;
using Quantum.Framework;
using Quantum.WebApp.Common;
using SCM.Contract.Common;
using SCM.Contract.WebWork.Attributes;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ExportImport;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Types;
using SCM.WMS7.DTO.WebApi;
using SCM.WMS7.DTO.WebApi.Iwms;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ConfigurationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Common.Query.Shipping_Pick_Detail;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Common.TaskAssign;
using SCM.WMS7.Service.Common.TaskDomain;
using SCM.WMS7.Service.Common.WaveAllocate;
using SCM.WMS7.Service.CustomsDeclaration.CFB;
using SCM.WMS7.Service.CustomsDeclaration.CFB.WaveAllocate;
using SCM.WMS7.Service.Hardware;
using SCM.WMS7.Service.Hardware.WaveOutbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Application.Stock;
using SCM.WMS7.Service.IService.ConfigurationService;
using SCM.WMS7.Service.IService.Hardware;
using SCM.WMS7.Service.IService.Query.Location;
using SCM.WMS7.Service.IService.Query.Stock;
using SCM.WMS7.Service.IService.Query.Stock.Processor;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Replenishment;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.PrintTemplate;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Mime;
using Dapper;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class CFBService : AppServiceBase
    {
        /// <summary>
        /// Same flow as Allocate, except that the processor's Init receives skuReplaceOrderType
        /// between SetDataProcessor and Exceute, and a WAVE000001 retry passes the same list again.
        /// </summary>
        public void AllocateNew(string waveId, List<string> skuReplaceOrderType)
        {
            
            var wavePathProcess = Unity.Resolve<CfbWaveAllocateProcessor>();
            var waveRelatedData = Unity.Resolve<IWaveRelatedData>();
            var waveControlAttributeStrategy = Unity.Resolve<CacheShippingOrderRelatedData>();
            var waveTemplateAttrStrategy = Unity.Resolve<CacheWaveTemplateData>();
            var outboundCommonMethod = Unity.Resolve<OutboundCommonMethod>();
            // Called before the lock is taken and before any allocation writes, so the work inside
            // the try is committed only through AppServiceCommon.Commit further down.
            UnitOfWorkWrap.ProhibitCommit();
            try
            {
                // The lock is named "WaveAllocate" and tied to the current warehouse id. Because
                // the using sits inside the try, the lock is disposed before the catch runs, so a
                // recursive retry can take it again.
                using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("WaveAllocate"))
                {
                    //设置过期时间
                    lockManager.SetExpireTime(600000);
                    lockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                    // Lock is called only after the expiry and warehouse id are set, so both
                    // settings apply to this lock.
                    lockManager.Lock();
                    //注册波次，获取波次相关的数据
                    waveRelatedData.Register(waveId);

                    //准备分配过程中使用的数据
                    var wavePrepareDataProcess = Unity.Resolve<WaveAllocatePrepareDataProcess>();

                    //执行分配
                    wavePathProcess.SetDataProcessor(wavePrepareDataProcess);
                    wavePathProcess.Init(skuReplaceOrderType);
                    wavePathProcess.Exceute(waveId);

                    // Runs the shipping-order operation for the whole wave with type "WAVE" and
                    // this service's UnitOfWorkWrap, before the commit below.
                    outboundCommonMethod.ShippingOrderOperationNew(waveId, "", "WaveController_000026", "", "OutboundInfoService_000384", Unity, null, null, null, "WAVE", UnitOfWorkWrap);

                    //提交事务
                    AppServiceCommon.Commit(this, () =>
                    {
                        //更新波次单状态
                        UpdateWaveStatus(waveId);
                        // The event log is sent from a new warehouse-scoped task context, and
                        // MessageTool is resolved from that task's own container rather than this
                        // service's Unity.
                        TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), (taskUnity) =>
                        {
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        });
                    });
                }
            }
            catch (Exception ex)
            {
                // Only a BusinessException with message code WAVE000001 is retried; every other
                // exception falls through to logging and rethrow.
                if (ex is BusinessException && (ex as BusinessException).MesssageCode == "WAVE000001")
                {
                    // Restarts wave data collection and then calls AllocateNew again with the same
                    // arguments. Each WAVE000001 raised by a retry repeats this restart-and-retry
                    // step.
                    DataCollectFactory.Data.Restart(FunctionName.Wave);
                    AllocateNew(waveId, skuReplaceOrderType);
                    return;
                }

                LogExExt.LogFullException($"{waveId}执行波次分配失败:", ex);
                // A bare throw rethrows the original exception with its stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// 分配
        /// </summary>
        /// <param name="waveId"></param>
        public void Allocate(string waveId)
        {
            var wavePathProcess = Unity.Resolve<CfbWaveAllocateProcessor>();
            var waveRelatedData = Unity.Resolve<IWaveRelatedData>();
            var waveControlAttributeStrategy = Unity.Resolve<CacheShippingOrderRelatedData>();
            var waveTemplateAttrStrategy = Unity.Resolve<CacheWaveTemplateData>();
            var outboundCommonMethod = Unity.Resolve<OutboundCommonMethod>();

            // As in AllocateNew, commits are prohibited before the lock and the allocation writes,
            // and the only commit is the AppServiceCommon.Commit call inside the lock.
            UnitOfWorkWrap.ProhibitCommit();
            try
            {
                using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("WaveAllocate"))
                {
                    //设置过期时间
                    lockManager.SetExpireTime(600000);
                    lockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                    lockManager.Lock();

                    //注册波次，获取波次相关的数据
                    waveRelatedData.Register(waveId);

                    //准备分配过程中使用的数据
                    var wavePrepareDataProcess = Unity.Resolve<WaveAllocatePrepareDataProcess>();

                    //执行分配
                    wavePathProcess.SetDataProcessor(wavePrepareDataProcess);
                    // Unlike AllocateNew, Init is not called before Exceute here.
                    wavePathProcess.Exceute(waveId);

                    outboundCommonMethod.ShippingOrderOperationNew(waveId, "", "WaveController_000026", "", "OutboundInfoService_000384", Unity, null, null, null, "WAVE", UnitOfWorkWrap);

                    //提交事务
                    AppServiceCommon.Commit(this, () =>
                   {
                       //更新波次单状态
                       UpdateWaveStatus(waveId);
                       TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), (taskUnity) =>
                       {
                           taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                       });
                   });

                }
            }
            catch (Exception ex)
            {
                if (ex is BusinessException && (ex as BusinessException).MesssageCode == "WAVE000001")
                {
                    DataCollectFactory.Data.Restart(FunctionName.Wave);
                    // Retries with the same wave id after restarting wave data collection; other
                    // exceptions are logged and rethrown below.
                    Allocate(waveId);
                    return;
                }

                LogExExt.LogFullException($"{waveId}执行波次分配失败:", ex);
                throw;
            }

        }

        /// <summary>
        /// Wraps the wave status update so that any exception is logged and swallowed, which keeps
        /// it from reaching the commit callback that calls this method.
        /// </summary>
        private void UpdateWaveStatus(string waveId)
        {
            try
            {
                var OutboundCommonMethod = Unity.Resolve<OutboundCommonMethod>();
                //更新波次单状态
                OutboundCommonMethod.UpdateWaveStatus("", waveId, CommonMethod.GetWh(Unity), null, true);
            }
            catch (Exception ex)
            {
                LogExExt.LogFullException($"执行波次分配更新波次单失败:", ex);
            }
        }

        /// <summary>
        /// 基于sku拣货
        /// </summary>
        public void TaskPickedBySku(string taskId,string skuId,string loc,LotAttributeEditDTO lot,string label,decimal pickedQty)
        {
            // Container lock named "ContainerPick" and keyed by the label, using the NoWait
            // condition.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ContainerOperationDesc>("ContainerPick", label, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                lockManager.Lock();

                var _PickAppService = Unity.Resolve<PickAppService>();
                var WavePickProcess = Unity.Resolve<ContainerPickedProcess>();

                //设置额外的生成拣货关系的逻辑<拣货关系的生成会受拣货模式影响>
                WavePickProcess.Init(taskId, skuId, loc, lot, label, pickedQty, udfSettingDto);
                // Init stores the pick request, and PreData then loads its data. Both run before
                // the process is handed to PickAppService as the generate step and as the
                // additional step.
                WavePickProcess.PreData();

                //设置生成拣货关系的策略
                _PickAppService.SetGenerateProcess(WavePickProcess);

                //设置额外的拣货后的逻辑<更新波次拣货任务明细，更新单据状态.更新单据状态的逻辑会受拣货模式影响>
                _PickAppService.SetAdditionalProcess(WavePickProcess);

                // Picks against the shipping order ids exposed by the initialised process, for the
                // given SKU.
                _PickAppService.ManualPick(WavePickProcess.ShippingOrderIds, skuId);
            }
        }

        /// <summary>
        /// 按用户指派波次拣货任务
        /// </summary>
        public void AssignTaskByUser(string type, string userId, QueryModel conditions, QueryModel orderCondition, List<string> zoneIds)
        {
            try
            {
                var _TaskAssignProcess = Unity.Resolve<ITaskAssignProcess>();
                var _ShippingOrderService = Unity.Resolve<IShippingOrderService>();
                var conditionItems = conditions.Items;

                // With a null orderCondition the caller's conditions are used unchanged; otherwise
                // a TASK_ID filter built from the matching shipping orders is added.
                if (orderCondition != null)
                {
                    var shippingOrderIds = _ShippingOrderService.SearcVIds(orderCondition);
                    // Keeps only detail rows of the found shipping orders whose pick status is New
                    // and whose UDF5 equals the fixed literal shown.
                    var taskDetails = repo.GetQueryableByQuery<v_wave_pick_task_detail_list>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)
                        && n.PICK_STATUS == OrderStatus.New
                        && n.WAVE_PICK_TASK_DETAIL_UDF5 == "开放", false);
                    var taskIds = taskDetails.Select(n => n.TASK_ID).ToList();

                    //按库区过滤任务
                    if (zoneIds.Any())
                    {
                        var filterlocs = repo.GetQueryableByQuery<location>(n => zoneIds.Contains(n.ZONE_ID), false).Select(n => n.LOC).ToList();
                        // When zones are given, the task id list is replaced by tasks whose pick
                        // location lies in those zones. Example: zone Z1 holds locations A and B,
                        // so details picking from C are dropped.
                        taskIds = taskDetails.Where(n => filterlocs.Contains(n.PICK_LOC)).Select(n => n.TASK_ID).ToList();
                    }

                    var prefix = "wave_pick_task".ToUpper();
                    // Adds to conditions.Items itself, so the caller's QueryModel also gains this
                    // TASK_ID StdIn item under the prefix "WAVE_PICK_TASK".
                    conditionItems.Add(new ConditionItem() { Field = "TASK_ID", Method = QueryMethod.StdIn, Value = taskIds, Prefix = prefix });
                }

                // The query building above runs before this lock; the lock uses the RetryOneTimes
                // condition and is tied to the warehouse id.
                using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<WaveStep>("AssignWavePickTaskByUser", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null))
                {
                    lockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                    lockManager.Lock();
                    // Commits are prohibited only after the lock is held, so the assignment writes
                    // are committed together by AppServiceCommon.Commit.
                    UnitOfWorkWrap.ProhibitCommit();

                    _TaskAssignProcess.Init(type);
                    // Init must receive the assignment type before AssignByUser runs with the user
                    // and the possibly extended condition items.
                    _TaskAssignProcess.AssignByUser(userId, null, conditionItems);

                    //提交事务
                    AppServiceCommon.Commit(this);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from lock acquisition, is logged with the user id and
                // rethrown.
                LogExExt.LogFullException($"{userId}指派波次拣货任务失败:", ex);
                throw;
            }
        }

        #region 拣货完成验证

        /// <summary>
        /// 任务拣货完成验证,任务明细中不存在未拣货的记录即为完成
        /// </summary>
        /// <returns></returns>
        public bool IsPickedTaskComplete(string taskId)
        {
            // Returns true when no detail row of the task still has New status; an unknown task id
            // also yields true.
            return !repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId && n.PICK_STATUS == OrderStatus.New).Any();
        }

        public bool IsPickedSkuLocComplete(string taskId, string skuId, string loc)
        {
            // Same check narrowed to one SKU and pick location on the list view; true when no New
            // row matches, including when nothing matches at all.
            return !repo.GetQueryableByQuery<v_wave_pick_task_detail_list>(n => n.TASK_ID == taskId &&
             n.SKU_ID == skuId
              && n.PICK_LOC == loc
             && n.PICK_STATUS == OrderStatus.New
            ).Any();
        }
        #endregion
    }
}
