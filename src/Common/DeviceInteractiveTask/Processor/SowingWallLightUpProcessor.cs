/*
 * Executes sowing-wall light-up device task details as picks. Each task detail supplies an
 * outbound order ID and a location group. The processor expands the groups into locations, loads
 * the orders' new pick details at those locations, sets their target location from the task
 * detail, and trims quantities through BeforeExec when SetExecuteParam has set a partial
 * execution. It then locks every affected order, runs the pick processor order by order, and
 * records the orders' wave IDs so that AfterExecute can recompute those waves' status, either
 * inline or as a background task.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor
{
    /// <summary>
    /// 播种墙装灯数据处理器
    /// </summary>
    public partial class SowingWallLightUpProcessor : TaskDataProcessorBase
    {
        private Quantum.Framework.IWmsWorkContext unity;
        private PickProcessor pickProcessor;
        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public SowingWallLightUpProcessor(Quantum.Framework.IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.repo = repo;
            // Resolved once and reused for every order in Execute, with its data reset for each
            // order.
            this.pickProcessor = unity.Resolve<PickProcessor>();
        }
        /// <summary>
        /// 后续会有用的出库波次ID集合
        /// </summary>
        private List<string> waveIds;
        /// <summary>
        /// 执行的详细信息(部分确认时不为null)
        /// </summary>
        protected DeviceTaskDetailDTO ExecDetail;
        /// <summary>
        /// 是否按执行数量执行(部分确认中的数量大于0)
        /// </summary>
        protected bool isByQtyExec;

        /// <summary>
        /// Must run before Execute for a partial confirmation. A positive EXECUTE_QTY switches
        /// BeforeExec to quantity mode, while zero or less keeps every pick's full quantity but
        /// still applies the target overrides.
        /// </summary>
        public void SetExecuteParam(DeviceTaskDetailDTO ExecDetail)
        {
            this.ExecDetail = ExecDetail;
            this.isByQtyExec = ExecDetail.EXECUTE_QTY > 0;
        }

        /// <summary>
        /// The cast gives null for any other array type, and Execute returns on null as it does on
        /// empty input.
        /// </summary>
        protected override void DoExecute(Model.TaskData.ITaskData[] taskDatas)
        {
            Execute(taskDatas as device_interactive_task_detail[]);
        }

        /// <summary>
        /// 处理人工播种和自动下架两类任务执行前的操作
        /// 如：检查任务是否属于此类任务导致异常而终止任务执行
        ///     部分执行时的处理逻辑
        /// </summary>
        /// <param name="picks"></param>
        /// <returns>
        /// 返回key的[i.PICKED_QTY]将使用
        /// </returns>
        private Dictionary<shipping_pick_detail, decimal> BeforeExec(List<shipping_pick_detail> picks)
        {
            // In quantity mode picks are taken in order until the executed quantity is used up.
            // Example: with EXECUTE_QTY 5, pick A with PICKED_QTY 3 and pick B with 4, A keeps 3
            // and leaves 2, B is cut to 2 and leaves 0, and the loop stops, so later picks are
            // left out of the result and are not picked.
            if (ExecDetail != null)         //部分执行
            {
                decimal qty = ExecDetail.EXECUTE_QTY;
                var keyValuePairs = new Dictionary<shipping_pick_detail, decimal>();
                foreach (var i in picks)
                {
                    if (isByQtyExec && i.PICKED_QTY > qty)
                    {
                        keyValuePairs.Add(i, qty);
                        qty = 0;
                    }
                    else
                    {
                        keyValuePairs.Add(i, i.PICKED_QTY.GetValueOrDefault());
                        qty = qty - i.PICKED_QTY.GetValueOrDefault();
                    }

                    //目标货位目标容器更新
                    if (!CommonMethod.CheckIsNull(ExecDetail.TO_LOC)) //拣选的目标货位
                        i.TO_LOC = ExecDetail.TO_LOC;
                    // The target location, container and case override a pick's values only when
                    // the execution detail supplies them, and only for picks reached before the
                    // loop stops.
                    if (!CommonMethod.CheckIsNull(ExecDetail.TO_LPN_ID)) //拣选的目标容器
                        i.TO_LPN_ID = ExecDetail.TO_LPN_ID;
                    if (!CommonMethod.CheckIsNull(ExecDetail.TO_CASE_ID)) //拣选的目标箱号
                        i.TO_CASE_ID = ExecDetail.TO_CASE_ID;

                    if (!keyValuePairs.ContainsKey(i))
                    {
                        keyValuePairs.Add(i, i.PICKED_QTY.GetValueOrDefault());
                    }

                    if (isByQtyExec && qty == 0)
                        break;
                }
                return keyValuePairs;
            }
            else        //全部执行
            {
                // Full execution keeps every pick at its picked quantity, with null counted as 0.
                return picks.ToDictionary(k => k, v => v.PICKED_QTY.GetValueOrDefault());
            }
        }

        private void Execute(device_interactive_task_detail[] taskDetails)
        {
            if (taskDetails == null || taskDetails.Length == 0) return;

            //发往仓库的出库订单ID
            var shippingOrderIdList = taskDetails.Select(x => x.ORDER_ID).ToList();
            if (!shippingOrderIdList.Any()) throw new BusinessException("没有获取到出库单");

            // A task detail's LOC holds a location group code, which is matched against LOC_GROUP
            // below.
            var locGroupList = taskDetails.Select(x => x.LOC).ToList();
            if (!locGroupList.Any()) throw new BusinessException("没有获取到货位组");

            // Blocks until the asynchronous query completes; the list is kept so each group can be
            // mapped back to its locations in the loop below.
            var locList = repo.GetByQueryAsync<location>(x => locGroupList.Contains(x.LOC_GROUP), true, true).Result;
            var locCodeList = locList.Select(x => x.LOC).ToList();
            if (!locCodeList.Any()) throw new BusinessException("没有获取到货位组对应的货位");

            //获取指定的明细
            var picks = repo.GetByQueryAsync<shipping_pick_detail>(x => shippingOrderIdList.Contains(x.SHIPPING_ORDER_ID) &&
                locCodeList.Contains(x.LOC) && x.ORDER_STATUS_SC == OrderStatus.New, true, false).Result;
            // Only pick details still in New status, at the group locations of the listed orders,
            // qualify.
            if (!picks.Any()) throw new BusinessException("没有获取到要拣货的分配明细");

            //按任务明细的货位组更新拣货明细的目标货位
            foreach (var taskDetail in taskDetails)
            {
                // A pick in the groups of several task details ends up with the TO_LOC of the last
                // of them, and BeforeExec may override it again.
                var locListByTaskDetail = locList.Where(x => x.LOC_GROUP == taskDetail.LOC).Select(x => x.LOC).ToList();
                picks.Where(x => locListByTaskDetail.Contains(x.LOC)).ToList().ForEach(x => x.TO_LOC = taskDetail.TO_LOC);
            }

            //有那些需不需要执行（部分执行,部分数据未执行,该方法还修改了执行的拣货明细信息）
            var picksData = BeforeExec(picks);

            // 对符合条件的订单进行拣货
            shippingOrderIdList = picksData.Keys.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            // Orders are recomputed from the picks that BeforeExec kept, so an order whose picks
            // were all cut off is neither locked nor picked.
            AddLog($"符合条件的拣货订单ID[{String.Join(",", shippingOrderIdList.ToArray())}]");

            // Every order is locked inside this block before the first pick starts, so picking
            // begins only once the whole set is held.
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick"))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(this.unity));
                // Reset on each run, so AfterExecute sees only the waves touched by the latest
                // Execute.
                waveIds = new List<string>(shippingOrderIdList.Count);
                //1.加锁操作所有订单
                foreach (var orderId in shippingOrderIdList)
                {
                    quantumLockManager.Init(orderId);
                    quantumLockManager.Lock();
                }
                //2.拣货订单
                foreach (string orderId in shippingOrderIdList)
                {
                    //按订单进行拣货
                    var pickDitails = picksData.Where(x => orderId == x.Key.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.Value);
                    if (!pickDitails.Any())
                    {
                        AddLog($"出库单[{orderId}]没有找到可拣货的明细");
                        continue;
                    }
                    
                    this.pickProcessor.SetProcessData(pickDitails);
                    this.pickProcessor.Exceute(orderId);
                    // Each wave is recorded only once, even when several orders share it.
                    if (pickProcessor.Order != null && !string.IsNullOrEmpty(pickProcessor.Order.WAVE_ID)
                        && !waveIds.Contains(pickProcessor.Order.WAVE_ID))
                    {
                        waveIds.Add(pickProcessor.Order.WAVE_ID);
                    }
                }
            }
        }

        public override void Cancel(Model.TaskData.ITaskData[] taskDatas)
        {
            Cancel(taskDatas as device_interactive_task_detail[]);
        }

        private void Cancel(device_interactive_task_detail[] taskDetails)
        {
        }

        public override void AfterExecute(bool isRunAsync = false)
        {
            // Wave status is recomputed only when at least one picked order had a wave.
            if (waveIds.Count > 0)
            {
                if (isRunAsync)
                {
                    // The wave list is passed as the background task's state and cast back inside
                    // the callback.
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(unity), (ids, taskUnity) =>
                    {
                        UpdateWave(ids as IEnumerable<string>);
                    }, waveIds);
                }
                else
                {
                    UpdateWave(waveIds);
                }
            }
        }

        private void AddLog(string message)
        {
            Quantum.FrameWorkCore.Log.LogEx.LogInfo(message);
        }
        /// <summary>
        /// Recomputes each wave's status with the current work context, as OutboundPickedProcessor
        /// does; a failure is only logged.
        /// </summary>
        private void UpdateWave(IEnumerable<string> waveIds)
        {
            var taskUnity = global::QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
            try
            {
                var commonMethod = taskUnity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>();
                foreach (var waveId in waveIds)
                {
                    commonMethod.UpdateWaveStatus(string.Empty, waveId, null, taskUnity);
                }
            }
            catch (Exception e)
            {
                Quantum.FrameWorkCore.Log.LogEx.LogDebug(e.Message);
            }
        }
    }
}
