/*
 * Sends pallet tasks to the device interaction layer. The constructor resolves the
 * DeviceInteractiveTaskBase registered under Module.Lpn. Each CreateTask resets it, registers the
 * operation, binds equipment to the first detail's location, then sends master and details.
 * Failures are not rethrown; a single log line records the outcome and any task ID.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.CommonService
{
    public class LpnDeviceTaskService
    {
        private IWmsWorkContext unityContainer;
        DeviceInteractiveTaskBase deviceInteractiveTask;
        public LpnDeviceTaskService(IWmsWorkContext unityContainer)
        {
            this.unityContainer = unityContainer;
            deviceInteractiveTask = unityContainer.Resolve<DeviceInteractiveTaskBase>(DTO.Enum.Module.Lpn.ToString());
        }

        public virtual void CreateTask(LpnDeviceInteractiveTask.Operate operate, UDFSettingDTO detailUdf, DeviceLpnTaskDetailDTO detail,DeviceLpnTaskDTO master = null)
        {
            // Wraps the single detail in a list so both overloads share one path.
            CreateTask(operate, detailUdf, new List<DeviceLpnTaskDetailDTO>() { detail }, master);
        }

        string GetOrderIdsByTaskDetails(List<DeviceLpnTaskDetailDTO> details)
        {
            // Takes up to ten distinct non-blank order IDs, joined with commas. For example, A, B,
            // A and a blank give "A,B"; no IDs give an empty string.
            var orders = details.Where(d => !string.IsNullOrWhiteSpace(d.ORDER_ID)).Select(d => d.ORDER_ID).Distinct().Take(10).ToList();
            if (orders.Any())
            {
                return string.Join(",", orders);
            }
            return string.Empty;
        }

        public virtual void CreateTask(LpnDeviceInteractiveTask.Operate operate, UDFSettingDTO detailUdf, List<DeviceLpnTaskDetailDTO> details,DeviceLpnTaskDTO master = null)
        {
            var op = operate.ToString();
            var opDesc = operate.GetDescription();
            StringBuilder sbLog = new StringBuilder($"创建WCS任务[托盘 - {opDesc}]");
            DeviceInteractiveTaskOptions options = new DeviceInteractiveTaskOptions()
            {
                DetailUdf = detailUdf,
                IsMatchTaskId = true
            };
            // A master built here carries only the order IDs taken from the details.
            if (master == null)
            {
                master = new DeviceLpnTaskDTO();
                master.ORDER_ID = GetOrderIdsByTaskDetails(details);
            }
            string taskId = string.Empty;
            try
            {
                // Every call reuses the same task object, so it is reset before each new task.
                deviceInteractiveTask.ResetToForNewTask();
                deviceInteractiveTask.RegisterTaskInfo(op.ToString(), options);
                // An empty detail list throws here and is caught below, so it appears only in the
                // log.
                deviceInteractiveTask.BindingEquipment(details.FirstOrDefault().LOC);
                deviceInteractiveTask.SendTask(op.ToString(), master, details);
                taskId = deviceInteractiveTask.DeviceInteractiveTaskId;
            }
            catch (Exception ex)
            {

                sbLog.Append("失败:" + ex.Message);
            }
            finally
            {
                // The log line is written on success and failure alike. The task ID is appended
                // only when sending completed.
                if (!string.IsNullOrWhiteSpace(taskId))
                {
                    sbLog.Append(",TaskId[" + taskId + "]");
                }
                Quantum.FrameWorkCore.Log.LogEx.LogInfo(sbLog.ToString());
            }
        }
    }
}
