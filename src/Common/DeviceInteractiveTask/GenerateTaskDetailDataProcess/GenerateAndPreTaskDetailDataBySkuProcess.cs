/*
 * Turns a confirmed quantity for one SKU on a device interactive task into execution quantities
 * per detail. Init loads the task into the shared task cache and sets the SKU and quantity,
 * SetLocId and SetIsProcessAllData narrow or widen the work, Exceute validates the request, and
 * GetProcessData spreads the quantity over the open details. The detail list is queried once and
 * then cached, so every setter must run before Exceute or GetProcessData first reads it.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.GenerateTaskDetailDataProcess
{
    public class GenerateAndPreTaskDetailDataBySkuProcess: ICommandProcessor, IGenerateTaskDetailDataProcess
    {
        private readonly CacheDeviceInteractiveTaskData relatedData;
        private string skuId;
        private string locId;
        private string toLocId;
        private decimal executeQty;
        private List<device_interactive_task_detail> details;
        private bool isProcessAllData;

        private List<device_interactive_task_detail> Details => details ?? (details = GetDetails());

        private List<device_interactive_task_detail> GetDetails()
        {
            var completedStatus = new[] {EnumExtensions.Ordinal(DeviceExcuteStatus.MANUAL_COMPLETED), EnumExtensions.Ordinal(DeviceExcuteStatus.AUTOMATIC_COMPLETED)};

            // Details finished manually or automatically are left out, so only details with work
            // left are counted.
            var detailQuery = relatedData.GetDetails().AsQueryable().Where(n =>
                n.SKU_ID == skuId && !completedStatus.Contains(n.EXECUTE_STATUS));

            // A null or empty location skips this filter and the query covers every source
            // location for the SKU; the target location below works the same way.
            if (!string.IsNullOrEmpty(locId))
                detailQuery = detailQuery.Where(n => n.LOC == locId);

            if (!string.IsNullOrEmpty(toLocId))
                detailQuery = detailQuery.Where(n => n.TO_LOC == toLocId);

            return detailQuery.ToList();
        }

        public GenerateAndPreTaskDetailDataBySkuProcess(CacheDeviceInteractiveTaskData relatedData)
        {
            this.relatedData = relatedData;
        }

        public void Init(string deviceInteractiveTaskId, string skuId, decimal executeQty)
        {
            relatedData.Init(deviceInteractiveTaskId);
            this.skuId = skuId;
            this.executeQty = executeQty;
        }

        public void SetIsProcessAllData(bool isProcessAllData)
        {
            this.isProcessAllData = isProcessAllData;
        }

        public void SetLocId(string locId, string toLocId)
        {
            this.locId = locId;
            this.toLocId = toLocId;
        }

        public void Exceute()
        {
            CheckExecutedQty();
            CheckTaskPushMode();
            CheckHasDetails();
        }

        private void CheckExecutedQty()
        {
            // The positive-quantity rule is waived when all data is processed; otherwise a
            // quantity of zero or less is rejected.
            if (!isProcessAllData && executeQty <= 0) 
                throw new BusinessException(String.Format("{0}必须大于0".R(), "EXECUTE_QTY".R()));
        }

        private void CheckTaskPushMode()
        {
            var task = relatedData.Get();
            // With no cached task there is no push mode to check, but the missing-details check
            // that follows still applies.
            if (task == null) return;

            if (!String.IsNullOrEmpty(task.TASK_EXECUTE_MODE) && 
                task.TASK_EXECUTE_MODE.ToEnum<TaskExecuteMode>() == TaskExecuteMode.ONLY_UPDATE_STATUS)
                throw new BusinessException(String.Format("{0}[{1}]仅更新状态,不支持按行确认".R(), "DEVICE_INTERACTIVE_TASK_ID".R(), relatedData.TaskId));
        }

        private void CheckHasDetails()
        {
            if (Details.Count == 0) 
                throw new BusinessException(String.Format("{0}[{1}]{2}[{3}]{4}[{5}]没有任务明细".R(),
                    "DEVICE_INTERACTIVE_TASK_ID".R(), relatedData.TaskId, "SKU_ID".R(), skuId, "LOC".R(), locId));
        }

        /// <summary>
        /// 获取全部的任务明细用于生成执行明细
        /// </summary>
        public Dictionary<device_interactive_task_detail, decimal> GetProcessData()
        {
            var processData = new Dictionary<device_interactive_task_detail, decimal>();
            var leftQty = executeQty;
            foreach (var detail in Details) 
            {
                // Each detail takes at most its remaining amount, TASK_QTY minus EXECUTE_QTY.
                // Example: with executeQty 10, detail A (task 6, executed 2) takes 4 and leaves 6,
                // then detail B (task 5, executed 0) takes 5 and leaves 1.
                var currentDetailExecQty = Math.Min(detail.TASK_QTY - detail.EXECUTE_QTY, leftQty);
                leftQty -= currentDetailExecQty;
                processData.Add(detail, currentDetailExecQty);

                // When all data is processed the loop does not stop, so every detail gets an
                // entry, and details reached after the quantity runs out get the smaller of their
                // remaining amount and zero.
                if (!isProcessAllData && leftQty <= 0)
                    break;
            }

            // Any surplus beyond all remaining amounts goes to the last cached detail, so in the
            // example above B ends at 6, above its remaining 5.
            if (leftQty > 0)
                processData[Details.Last()] += leftQty;

            return processData;
        }

    }
}
