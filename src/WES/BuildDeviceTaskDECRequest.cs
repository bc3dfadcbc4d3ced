/*
 * Builds device task requests grouped by equipment. The registered tasks are grouped by
 * DEVICE_TYPE, and each group is matched to the equipment whose EQUIPMENT_CODE equals that type.
 * Each task is then paired with its details and with a request rendered from that equipment's
 * DEVICE_REQUEST_PARAMETER template. Init on the base class must run before Build so that TaskIds
 * is set and registered with the shared cache.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api.DeviceTask;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.WES
{
    public class BuildDeviceTaskDECRequest : BuildDeviceTaskRequestAbstractService<List<TaskGroupEquiment>>
    {
        private SCM.WMS7.Service.Setting.EquipmentManagementService equipmentService;

        public BuildDeviceTaskDECRequest(
            Quantum.Framework.IWmsWorkContext unity,
            SCM.WMS7.Service.Setting.EquipmentManagementService equipmentService,
            CacheDeviceInteractiveTaskData relatedData,
            SCM.WMS7.Service.Common.ParseTemplateData parseTemplateData
        ) : base(unity, relatedData, parseTemplateData)
        {
            this.equipmentService = equipmentService;
        }

        public override List<TaskGroupEquiment> Build()
        {
            // All equipment is loaded once, and each task group is matched against it in memory.
            var equipments = equipmentService.GetAll();
            var tasks = relatedData.GetByIds(TaskIds);
            var deviceTaskGroup = tasks.GroupBy(g => g.DEVICE_TYPE);
            var equimentDevoceTasks = new List<TaskGroupEquiment>();
            foreach (var deviceTasks in deviceTaskGroup)
            {
                var deviceTaskConfig = new TaskGroupEquiment();
                // A group with no matching equipment is skipped, so its tasks appear in no entry;
                // tasks of types A and B with only A configured give a single entry.
                var equipment = equipments.FirstOrDefault(f => f.EQUIPMENT_CODE == deviceTasks.Key);
                if (equipment == null) continue;
                deviceTaskConfig.Equipment = equipment;
                deviceTaskConfig.Tasks = new List<DeviceTaskRequest>();
                foreach (var item in deviceTasks)
                {
                    // Init runs before both GetDetails here and the GetDetails calls inside
                    // ParameterParse, so those reads happen after relatedData has been initialised
                    // for this task.
                    relatedData.Init(item.DEVICE_INTERACTIVE_TASK_ID);
                    deviceTaskConfig.Tasks.Add(new DeviceTaskRequest()
                    {
                        Task = item,
                        Details = relatedData.GetDetails(),
                        Request = ParameterParse(equipment.DEVICE_REQUEST_PARAMETER, item)
                    });
                }

                equimentDevoceTasks.Add(deviceTaskConfig);
            }

            return equimentDevoceTasks;
        }
    }
}
