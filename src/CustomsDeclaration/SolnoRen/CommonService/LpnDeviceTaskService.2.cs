/*
 * Builds and sends LPN device tasks and logs each attempt. The constructor resolves one
 * DeviceInteractiveTaskBase registered under the Lpn module name. That instance is reused by every
 * call, so each CreateTask first resets it and then registers the operation, binds equipment and
 * sends, in that order. Errors are caught and written to the log rather than rethrown, so callers
 * are never told that sending failed.
 */
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.LpnDeviceInteractiveTask;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.CommonService
{
    /// <summary>
    /// 自定义WCS任务生成service
    /// </summary>
    public class LpnDeviceTaskService
    {
        IWmsWorkContext unityContainer;
        DeviceInteractiveTaskBase deviceInteractiveTask;

        public LpnDeviceTaskService(IWmsWorkContext unityContainer)
        {
            this.unityContainer = unityContainer;
            deviceInteractiveTask = unityContainer.Resolve<DeviceInteractiveTaskBase>(DTO.Enum.Module.Lpn.ToString());
        }

        public virtual void CreateTask(Operate operate, UDFSettingDTO detailUdf, DeviceLpnTaskDetailDTO detail, DeviceLpnTaskDTO master = null) 
        {
            // Wraps the single detail in a list so both overloads share one path.
            CreateTask(operate, detailUdf, new List<DeviceLpnTaskDetailDTO>() { detail }, master);
        }
        private string GetOrderIdsByTaskDetails(List<DeviceLpnTaskDetailDTO> details)
        {
            // Keeps at most ten distinct non-blank ORDER_IDs in first-seen order. For example, A,
            // B, A and a blank give "A,B", and no ids give an empty string.
            List<string> iDs = details.Where(d => !string.IsNullOrWhiteSpace(d.ORDER_ID)).Select(d => d.ORDER_ID).Distinct().Take(10).ToList();
            if (iDs.Any())
            {
                return string.Join(",", iDs);
            }
            return string.Empty;
        }
        public virtual void CreateTask(Operate operate, UDFSettingDTO detailUdf, List<DeviceLpnTaskDetailDTO> details, DeviceLpnTaskDTO master = null)
        {
            // The enum name is the key given to both RegisterTaskInfo and SendTask. The
            // description is used only in the log text.
            string method = operate.ToString();
            string cnName = operate.GetDescription();
            StringBuilder log = new StringBuilder($"创建WCS任务[托盘 - {cnName}]");
            DeviceInteractiveTaskOptions deviceInteractiveTaskOptions = new DeviceInteractiveTaskOptions()
            {
                DetailUdf = detailUdf,
                IsMatchTaskId = true
            };
            // A master supplied by the caller keeps its own ORDER_ID. Only a newly created master
            // gets the joined ids.
            if (master == null)
            {
                master = new DeviceLpnTaskDTO();
                master.ORDER_ID = GetOrderIdsByTaskDetails(details);
            }
            string deviceInteractiveTaskId = string.Empty;
            try
            {
                // Resetting first clears state left on the shared instance by an earlier task.
                deviceInteractiveTask.ResetToForNewTask();
                deviceInteractiveTask.RegisterTaskInfo(method, deviceInteractiveTaskOptions);
                // An empty detail list makes FirstOrDefault return null, so reading LOC throws,
                // and the catch records that failure.
                deviceInteractiveTask.BindingEquipment(details.FirstOrDefault().LOC);

                deviceInteractiveTask.SendTask(method, master, details);
                deviceInteractiveTaskId = deviceInteractiveTask.DeviceInteractiveTaskId;
            }
            catch (Exception e)
            {
                // Only the exception message is kept, and the task id stays empty.
                log.Append($"失败:{e.Message}");
            }
            finally
            {
                // The task id is appended only when SendTask completed and returned a non-blank
                // id.
                if (!string.IsNullOrWhiteSpace(deviceInteractiveTaskId))
                {
                    log.Append($",TaskId[{deviceInteractiveTaskId}]");
                }
                Quantum.FrameWorkCore.Log.LogEx.LogInfo(log.ToString());
            }
        }
    }
}
