/*
 * Runs the stockup, pre-allocation and allocation steps of outbound waves, and builds and assigns
 * pick tasks for waves. For each step, a wave returned by GetUsingNewWaveIds takes the new path
 * and any other wave takes the legacy path, which first sets isNeedCancelOrder. Strategies
 * (stockup pre-processing, addition sync, follow-up command, pick-task data) are injected through
 * setters and are only stored here. A replenishment request finds the matching waves, creates
 * their pick tasks and then assigns roles, grid ports and converge locations, gathering any
 * failures into one message. Helpers build cancellation inputs and remove orders from a failed
 * wave, deleting the wave once it has no details left.
 */
using Autofac;
using AutoMapper;
using MySqlConnector;
using Quantum.ExceptionHandling;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud;
using SCM.Contract.Cloud.Enum;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PrintTemplate;
using SCM.WMS7.DTO.Wave;
using SCM.WMS7.Model.Dapper;
using SCM.WMS7.Model.Enums;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.CBV;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Common.Processor.Interface;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.Outbound.WavePickTask;
using SCM.WMS7.Service.TaskPerformance.WavePickTask;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Dapper;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public sealed partial class WaveAppService : AppServiceBase
    {
        /// <summary>
        /// Data access for every query, lookup, delete and the child-container commit in this
        /// class.
        /// </summary>
        private CrudRepositoryBase repo;

        protected readonly IWmsWorkContext unity;

        /// <summary>
        /// The strategy fields below stay null until their matching Set method is called.
        /// </summary>
        private IRequestProcessor<IWaveStockupProcessor> waveStockupPreProcess;

        private ICreateWaveAdditionProcess additionalProcess;

        private ICommandProcessor orderAdditionalProcess;

        private IWavePickTaskGenerateProcessData wavePickTaskProcessData;
        private WaveAllocateWholeOrderProcessor waveAllocateWholeOrderProcessor;

        /// <summary>
        /// Set to true whenever a wave takes a legacy path, before that path runs, so it stays true
        /// even if that path throws.
        /// </summary>
        private bool isNeedCancelOrder;

        /// <summary>
        /// Copied into IsAllowPartExecute by InitProcess, so partial execution of a distribution
        /// processor is allowed only in simulate mode.
        /// </summary>
        public bool IsSimulateExecute { get; set; }

        /// <summary>
        /// 注入波次备货预处理策略
        /// </summary>
        /// <param name="waveStockupPreProcess"></param>
        public void SetWaveStockupPreProcess(IRequestProcessor<IWaveStockupProcessor> waveStockupPreProcess)
            => this.waveStockupPreProcess = waveStockupPreProcess;

        /// <summary>
        /// 注入附加波次的同步服务
        /// </summary>
        /// <param name="additionalProcess"></param>
        public void SetAdditionalProcess(ICreateWaveAdditionProcess additionalProcess)
            => this.additionalProcess = additionalProcess;

        /// <summary>
        /// 波次单后续处理
        /// </summary>
        /// <param name="additionalProcess"></param>
        public void SetAdditionalProcess(ICommandProcessor additionalProcess)
        {
            this.orderAdditionalProcess = additionalProcess;
        }

        /// <summary>
        /// 波次单备货
        /// </summary>
        /// <param name="waveId"></param>
        public void WaveStockup(string waveId)
        {
            // A wave returned by GetUsingNewWaveIds uses the new Stockup path and returns without
            // setting isNeedCancelOrder.
            if (GetUsingNewWaveIds(new List<string> { waveId }).Any())
            {
                Stockup(waveId);
                return;
            }

            isNeedCancelOrder = true;
            OldWaveStockup(waveId);
        }

        /// <summary>
        /// 波次单预分配
        /// </summary>
        /// <param name="waveId">波次单ID</param>
        private void WavePreAllocate(string waveId)
        {
            //获取波次单信息
            if (GetUsingNewWaveIds(new List<string> { waveId }).Any())
            {
                PreAllocate(waveId);
                return;
            }

            // Waves not on the new path cannot be pre-allocated: the flag is set and a
            // BusinessException is thrown.
            isNeedCancelOrder = true;
            throw new BusinessException(C.R("不支持波次预分配"));
        }

        /// <summary>
        /// Wires the shared WaveAllocateWholeOrderProcessor into a distribution processor as both
        /// detail filter and order pre-processor; a null service only resets that shared processor.
        /// </summary>
        private void InitProcess(WaveDistributeAbstratorProcessor service)
        {
            if (service == null)
            {
                WaveAllocateWholeOrderProcessor.Reset();
                return;
            }
            service.SetOrderDetailFilter(WaveAllocateWholeOrderProcessor);
            service.SetOrderPreProces(WaveAllocateWholeOrderProcessor);
            service.IsAllowPartExecute = IsSimulateExecute;
        }
        /// <summary>
        /// 手工创建对应的拣货任务(EWM)
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        public void ManualCreateWavePickTask(List<shipping_stockup_detail> details)
        {
            // A null or empty list does nothing.
            if (details == null || !details.Any())
            {
                return;
            }

            //筛选有波次单ID的大货备货明细
            var existsWaveDetail = details.Where(x => !string.IsNullOrEmpty(x.WAVE_ID)).ToList();
            // Details without a WAVE_ID are ignored; the rest are handled one wave at a time.
            if (existsWaveDetail.Any())
            {
                foreach (var group in existsWaveDetail.GroupBy(x => x.WAVE_ID).ToList())
                {
                    // Keys are built from order ID and line ID, and the predicate below matches
                    // them against the order ID and STOCKUP_LINE_ID of each candidate, so only
                    // these lines get tasks for this wave.
                    var existsUniqueKeys = group.Select(x => CommonMethod.GenerateUniqueKey(x.SHIPPING_ORDER_ID, x.LINE_ID.ToIntNum().ToString())).ToList();
                    //看当前批次是否已经生成，如果生成过就不重复生成  
                    CreateWavePickTask(group.Key, x => existsUniqueKeys.Contains(CommonMethod.GenerateUniqueKey(x.SHIPPING_ORDER_ID, x.STOCKUP_LINE_ID)));
                }
            }
        }

        /// <summary>
        /// HTTP接口触发补货单生成波次任务
        /// </summary>
        /// <param name="replenishmentId"></param>
        public string CreateWavePickTaskByReplenishment(string replenishmentId, string isSupportNoData)
        {
            // Collects assignment failures across all waves; stays empty when no wave is found and
            // isSupportNoData is "Y".
            string msg = string.Empty;
            //生成波次
            var waveIds = GenerateWaves(replenishmentId, isSupportNoData);

            if (waveIds.Any())
            {
                // Each wave gets its pick tasks first, and the rule details returned are then used
                // for assignment.
                foreach (var waveId in waveIds)
                {
                    //生成波次任务
                    var ruleDetails = CreateWavePickTask(waveId);
                    //波次指派任务
                    AssignWave(ruleDetails, waveId, ref msg);
                }
            }
            return msg;
        }

        /// <summary>
        /// 指派波次能力:角色/格口/集货位
        /// </summary>
        /// <param name="ruleDetails"></param>
        /// <param name="waveId"></param>
        /// <param name="msg"></param>
        public void AssignWave(List<generate_task_rule_detail> ruleDetails, string waveId, ref string msg)
        {
            // The three assignments run in separate try blocks, so a failure in one does not stop
            // the later ones.
            try
            {
                //指派角色
                AssignWavePickTask(waveId, ruleDetails);
            }
            catch (Exception e)
            {
                // A role-assignment failure replaces msg with its own text and logs the serialized
                // exception.
                msg = $"指派任务失败:" + e.Message;
                LogEx.LogInfo($"指派任务失败:" + JsonConvert.JsonSerializer(e));
            }

            try
            {
                //指派格口

                var assignGridPortResults = AssignWaveGridPort(waveId, ruleDetails);

                // Grid-port assignment returns the orders that found no port; each one adds a line
                // naming wave, customer, order and area.
                if (assignGridPortResults.Count > 0)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"波次单[{waveId}]部分指派格口,未指派信息:");
                    foreach (var result in assignGridPortResults)
                    {
                        sb.AppendLine($"波次[{result.WaveId}]/客户[{result.CustomerId}]/订单[{result.ShippingOrderId}]/区域[{result.AreaId}]未匹配到符合条件的格口");
                    }

                    msg += sb.ToString();
                }
            }
            catch (Exception e)
            {
                msg += $" 指派格口失败:" + e.Message;
            }



            try
            {
                //指派集货位区域
                string generateRuleId = ruleDetails.Count > 0 ? ruleDetails[0].GENERATE_TASK_RULE_ID : null;
                AssignWaveLocConverge(waveId, generateRuleId);
            }
            catch (Exception e)
            {
                msg +=  $" 指派集货位失败:" + e.Message;
            }
        }
        private List<string> GenerateWaves(string replenishmentId, string isSupportNoData)
        {
            List<string> waveIds = new List<string>();
            // Any failure here leaves waveIds empty, because it is only replaced after GetWaves
            // succeeds, and CheckWaves throws only on an empty list.
            try
            {
                var rep = GetReplenishment(replenishmentId);
                CheckReplenishment(rep);

                waveIds = GetWaves(rep.SKU_ID, rep.OWNER_ID);
                CheckWaves(waveIds);
            }
            catch (Exception e)
            {
                //如果支持无任务正常执行则不抛异常
                if (isSupportNoData != "Y")
                {
                    throw new BusinessException(e.Message);
                }
                LogEx.LogInfo("waveIds:" + JsonConvert.JsonSerializer(waveIds));
            }

            return waveIds;
        }
        private void CheckReplenishment(replenishment rep)
        {
            // The replenishment's EXCESS_STOCKUP_STATUS_SC must be "C" or "Y"; anything else, and
            // a missing record, is rejected.
            string[] procState = new string[] { "C", "Y" };

            if (rep == null)
            {
                throw new BusinessException(C.R("未找到补货任务"));
            }
            if (!procState.Contains(rep.EXCESS_STOCKUP_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("补货任务{0}[{1}]不等于C或Y"), C.R("EXCESS_STOCKUP_STATUS_SC"), rep.REPLENISHMENT_ID));
            }
        }

        private void CheckWaves(List<string> waveIds)
        {
            if (waveIds.IsEmpty())
            {
                throw new BusinessException(C.R("未找到波次单"));
            }
        }

        private replenishment GetReplenishment(string replenishmentId) => repo.GetByID<replenishment>(replenishmentId);

        /// <summary>
        /// Distinct wave IDs of stockup details that have the same SKU and owner, status New,
        /// IS_GENERATED_TASK not "Y" and a non-empty WAVE_ID.
        /// </summary>
        private List<string> GetWaves(string skuId, string ownerId)
            => repo.GetQueryableByQuery<shipping_stockup_detail>(x =>
                            x.SKU_ID == skuId && x.OWNER_ID == ownerId && x.STOCKUP_STATUS_SC == OrderStockupStatus.New
                         && x.IS_GENERATED_TASK != "Y" && !string.IsNullOrEmpty(x.WAVE_ID))
            .Select(a => a.WAVE_ID).Distinct().ToList();

        public void SetWavePickTaskGenerateProcessData(IWavePickTaskGenerateProcessData wavePickTaskProcessData)
            => this.wavePickTaskProcessData = wavePickTaskProcessData;

        private void UpdateWaveStatus(List<string> waveIds)
        {
            foreach (var waveId in waveIds)
            {
                //更新波次单状态
                UpdateWaveStatus(waveId);
            }
        }

        private void OrderCancel(string orderType, Dictionary<wave_pick_task_detail, decimal> pickTaskProcessData)
        {
            //订单使用接口的方式取消
            var proccess = CancelWavePickTaskFactory.CreateInstance(Unity, orderType, pickTaskProcessData.Keys.ToList());
            proccess.Cancel();
        }

        private List<OrderIdInfo> GenerateOrderIdInfos(Dictionary<wave_pick_task_detail, decimal> pickTaskProcessData, string operationMode)
        {
            bool isAssemblyOperation = operationMode == "AssemblyOrder";
            return pickTaskProcessData.Keys.Select(s => new { s.SHIPPING_ORDER_ID, s.STOCKUP_LINE_ID, s.PICK_ID, s.ORDER_LINE_ID }).GroupBy(g => g.SHIPPING_ORDER_ID).Select(s => new OrderIdInfo()
            {
                OrderId = s.Key,
                GuIds = s.Select(a => a.PICK_ID).ToList(),
                LineIds = isAssemblyOperation ? s.Select(b => b.ORDER_LINE_ID ?? 0).ToList() : s.Select(c => c.STOCKUP_LINE_ID ?? 0).ToList()
            }).ToList();
        }

        private string GetCancelOperationMode(string taskOperationMode, Dictionary<wave_pick_task_detail, decimal> pickTaskProcessData)
        {
            // For ShippingOrder, the first detail decides: an empty PICK_ID gives
            // "ShippingOrderStockup", otherwise "ShippingOrderAllocate"; First() throws on an
            // empty dictionary.
            if (taskOperationMode == "ShippingOrder")
                return taskOperationMode + (string.IsNullOrEmpty(pickTaskProcessData.First().Key.PICK_ID) ? "Stockup" : "Allocate");
            return taskOperationMode;
        }

        private void CheckTaskIdsExist(List<string> taskIds)
        {
            //验证数据是否都符合条件拣货任务的前提下,继续执行批量删除动作
            if (taskIds.IsEmpty())
            {
                throw new BusinessException(C.R("数据不存在或已删除"));
            }
        }

        private List<string> GetProcessIds(List<string> taskIds, string orderId)
        {
            // Each filter is added only when supplied: the TASK_ID list when non-empty,
            // SHIPPING_ORDER_ID when not null or empty.
            var lambda = new DefaultLambdaExpression<wave_pick_task_detail>();
            if (!taskIds.IsEmpty())
                lambda.Contains("TASK_ID", taskIds);

            if (!string.IsNullOrEmpty(orderId))
                lambda.Append("SHIPPING_ORDER_ID", orderId);

            return repo.GetQueryableByQuery(lambda.GetExpression())
                            .Select(s => s.TASK_ID).Distinct().ToList();
        }
        public bool IsProhibitUpdateWave { get; set; } = false;
        /// <summary>
        /// Maps the failure that triggers wave generation (allocate, stockup, pre-allocate) to its
        /// event name; any other value gives an empty string.
        /// </summary>
        private string GetWaveEventCode(wave_template template)
        {
            if (template.WAVE_GENERATE_TIME == WaveGenerateTime.AllcateFail.OrdinalCode())
            {
                return "波次单分配失败";
            }

            if (template.WAVE_GENERATE_TIME == WaveGenerateTime.StockupFail.OrdinalCode())
            {
                return "波次单备货失败";
            }

            if (template.WAVE_GENERATE_TIME == WaveGenerateTime.PreAllocateFail.OrdinalCode())
            {
                return "波次单预分配失败";
            }

            return string.Empty;
        }

        /// <summary>
        /// 波次单分配
        /// </summary>
        /// <param name="waveId"></param>
        private void WaveAllocate(string waveId)
        {
            // Same routing as WaveStockup: new waves use Allocate, all others set the flag and use
            // WaveOrderAllocate.
            if (GetUsingNewWaveIds(new List<string> { waveId }).Any())
            { 
                Allocate(waveId);  
                return;
            }

            isNeedCancelOrder = true;
            WaveOrderAllocate(waveId);
        }

        /// <summary>
        /// 获取分配失败的波次单，并进行剔单处理
        /// </summary>
        /// <param name="waveId"></param>
        private void RemoveShippingOrder(string waveId, wave_template template, ExcuteMode? mode = null)
        {
            try
            {
                // All order IDs on the wave are handed to the removal processor together.
                var shippingOrderIds = repo.GetQueryableByQuery<wave_detail>(x => x.WAVE_ID == waveId)
                    .Select(x => x.SHIPPING_ORDER_ID).ToList();
                // A child container scoped to the current warehouse resolves the processor, and is
                // disposed after the commit.
                using (var graph = UnityTool.GetCreateChildContainer(CommonMethod.GetWh(Unity)))
                {
                    var process = graph.Resolve<WaveRemoveOrderProcessor>();
                    process.Init(shippingOrderIds, template);
                    // WaveDistributionMode is set only when a mode is passed.
                    if (mode.HasValue)
                    {
                        process.WaveDistributionMode = mode.Value;
                    }
                    process.Exceute();

                    // The wave header is deleted only when the removal left it with no wave_detail
                    // rows.
                    if (!repo.GetQueryableByQuery<wave_detail>(x => x.WAVE_ID == waveId).Any())
                    {
                        repo.Delete<wave>(waveId);
                    }
                    // Commits inside the container scope, so the removal and any delete are saved
                    // together before the scope is disposed.
                    this.Commit();
                }
            }
            catch (Exception e)
            {
                // Logs the full exception, then rethrows it with its original stack trace.
                LogExExt.LogFullException("波次剔单失败:", e);
                throw;
            }
        }
    }
}
