using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.torsalio
{
    public partial class torsalioInvCountService
    {
        /// <summary>
        /// 生成WCS任务并发放: one InvCount "Grant" device task per count task of the current order whose details
        /// were just assigned (details from TransToDeviceTask, bound to the device set by SetDeviceID or else to
        /// the location's), and records the device task id on those count details.
        /// </summary>
        private void GenerateWCSTaskAndGrant()
        {
            const string operation = "Grant";
            var equipment = string.IsNullOrWhiteSpace(deviceId) ? null : repo.Get<equipment_management>(x => x.EQUIPMENT_CODE == deviceId);
            foreach (var item in datas.Where(w => w.INVCOUNT_ID == orderId))
            {
                var details = relatedData.GetDetails().Where(w => w.INVCOUNT_TASK_ID == item.INVCOUNT_TASK_ID && w.IS_CREATE_DEVICE_TASK == "Y" && string.IsNullOrWhiteSpace(w.DEVICE_INTERACTIVE_TASK_ID)).ToList();
                if (!details.Any())
                {
                    continue;
                }
                var task = Unity.Resolve<DeviceInteractiveTaskBase>(Module.InvCount.ToString());
                task.RegisterTaskInfo(operation, new DeviceInteractiveTaskOptions());
                task.BindingEquipment(details.First().LOC, equipment);
                task.SendTask<DeviceTaskDTO, List<DeviceTaskDetailDTO>>(operation, new DeviceTaskDTO { ORDER_ID = orderId }, TransToDeviceTask(item).ToList());
                details.ForEach(d => d.DEVICE_INTERACTIVE_TASK_ID = task.DeviceInteractiveTaskId);
                task.ResetToForNewTask();
            }
        }
    }
}
