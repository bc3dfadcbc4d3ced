/*
 * Confirms putaway tasks reported by a device. It fixes the actual location, runs the putaway
 * confirm service once per receipt under a per-receipt lock, and then updates the LPN's physical
 * location. The location comes from the device task's response data, or from the first task's
 * suggested location when that is empty. GenerateProcessData chooses which tasks and quantities
 * are confirmed: all tasks at their putaway quantity, or only those named in processData. The
 * location updates run only if at least one receipt had something to confirm.
 */
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.Putaway;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor
{
    /// <summary>
    /// 上架任务确认处理器
    /// </summary>
    public partial class PutawayConfirmProcessor : TaskDataProcessorBase
    {
        private IWmsWorkContext unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public PutawayConfirmProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.relatedData = unity.Resolve<ITaskRelatedData>();
            this.locationManager = unity.Resolve<ILocationManager>();
            this.service = unity.Resolve<Service.Common.Processor.OrderProcessor.Putaway.ConfirmProcessor>();
        }
        private ITaskRelatedData relatedData;
        private ILocationManager locationManager;
        private Service.Common.Processor.OrderProcessor.Putaway.ConfirmProcessor service;

        protected override bool IsSupportExecuteByDetail
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// 执行确认
        /// </summary>
        /// <param name="taskDatas"></param>
        protected override void DoExecute(SCM.WMS7.Model.TaskData.ITaskData[] taskDatas)
        {
            Execute(taskDatas as putaway_task_detail[]);
        }

        private void Execute(putaway_task_detail[] tasks)
        {
            if (tasks == null || tasks.Length == 0)
            {
                return;
            }
            // Only the first task's device task id is looked up, and its location applies to the
            // whole batch.
            var loc = GetLoc(tasks.First().DEVICE_INTERACTIVE_TASK_ID);
            if (string.IsNullOrEmpty(loc))
            {
                loc = tasks.First().SUGGEST_LOC;
            }
            // The location is set on the service once, before any receipt is confirmed.
            service.SetActualLoc(loc);
            var orderGroup = tasks.GroupBy(n => n.RECEIPT_ID).ToArray();
            bool isUpdateWhInv = false;
            string lpnId;

            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("Putaway"))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                var lockOrderIds = orderGroup.Select(n => n.Key).ToList();
                // Every receipt is locked before any is confirmed, and the locks are released only
                // when the using block ends.
                foreach (var x in lockOrderIds)
                {
                    lockManager.Init(x);
                    lockManager.Lock();
                }

                foreach (var group in orderGroup)
                {
                    var orderId = group.Key;
                    var tasks2 = group.ToList();
                    var procData = GenerateProcessData(tasks2);
                    if (procData.Count == 0)
                    {
                        continue;
                    }
                    isUpdateWhInv = true;
                    if (processData != null)
                    {
                        // The check scans all of processData, not only this receipt's entries; if
                        // any entry has the combined partial-putaway and blocked-spot-check
                        // status, the service is told to keep device info when it splits.
                        if (processData.Any(n => n.Key.EXECUTE_STATUS == DeviceExcuteStatus.上架部分和抽检受阻同时存在.Ordinal()))
                        {
                            service.SetOptions(new ReceiptOptions { IsSplitKeepDeviceInfo = true });
                        }
                    }
                    service.SetProcessData(procData);
                    service.Exceute(orderId);
                }
            }


            if (!isUpdateWhInv)
            {
                return;
            }

            // The first task's LPN is moved to the location and the location is marked OK once the
            // receipt locks have been released.
            lpnId = tasks.First().LPN_ID;
            locationManager.UpdateLpnPhysicsLoc(lpnId, loc);
            locationManager.UpdateLocToOK(loc);
        }

        private Dictionary<putaway_task_detail, decimal> GenerateProcessData(List<putaway_task_detail> tasks)
        {
            if (processData == null)
            {
                // Without processData every task is confirmed at its full PUTAWAY_QTY, and a null
                // quantity throws on .Value.
                return tasks.ToDictionary(n => n, n => n.PUTAWAY_QTY.Value);
            }
            var result = new Dictionary<putaway_task_detail, decimal>();
            foreach (var item in processData)
            {
                if (item.Value == 0)
                {
                    continue;
                }
                var detail = item.Key;
                // Matches on receipt id and putaway line id; zero-quantity entries are skipped,
                // and if two entries match the same task, Add throws.
                var task = tasks.FirstOrDefault(n => n.RECEIPT_ID == detail.ORDER_ID && n.PT_LINE_ID == detail.DETAIL_LINE_ID);
                if (task != null)
                {
                    result.Add(task, item.Value);
                }
            }
            return result;
        }

        /// <summary>
        /// 获取推荐货位
        /// </summary>
        /// <param name="deviceTaskId"></param>
        /// <returns></returns>
        private string GetLoc(string deviceTaskId)
        {
            // Register selects the device task whose response is read next; a missing response
            // yields null, which Execute replaces with the suggested location.
            relatedData.Register(deviceTaskId);
            var responseData = relatedData.GetResponseData<DeviceTaskResponseDTO>();
            return responseData?.Loc;
        }

        /// <summary>
        /// 取消
        /// </summary>
        public override void Cancel(SCM.WMS7.Model.TaskData.ITaskData[] taskDatas)
        {
            Cancel(taskDatas as putaway_task_detail[]);
        }
    }
}
