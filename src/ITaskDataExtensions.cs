/*
 * Sets the pair EQUIPMENT_CODE and DEVICE_INTERACTIVE_TASK_ID on task data for four states: no
 * equipment match ("N/A" for both), equipment found but no task ("N/A" task id), a matched task,
 * and a reset to empty.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;

namespace SCM.WMS7.Service
{
    public static class ITaskDataExtensions
    {
        public static void SetNoMatchEquipment(this ITaskData taskData)
        {
            taskData.EQUIPMENT_CODE = "N/A";
            taskData.DEVICE_INTERACTIVE_TASK_ID = "N/A";
        }

        /// <summary>
        /// equipment must not be null here, unlike in SetMatchTask.
        /// </summary>
        public static void SetNoMatchTask(this ITaskData taskData, equipment_management equipment)
        {
            taskData.EQUIPMENT_CODE = equipment.EQUIPMENT_CODE;
            taskData.DEVICE_INTERACTIVE_TASK_ID = "N/A";
        }

        public static void SetMatchTask(this ITaskData taskData, equipment_management equipment, string deviceInteractiveTasId)
        {
            // A null equipment leaves the current EQUIPMENT_CODE as it is, while the task id is
            // still overwritten.
            if (equipment!=null)
            {
                taskData.EQUIPMENT_CODE = equipment.EQUIPMENT_CODE;
            }
            taskData.DEVICE_INTERACTIVE_TASK_ID = deviceInteractiveTasId;
        }

        public static void ResetTaskData(this ITaskData taskData)
        {
            taskData.EQUIPMENT_CODE = string.Empty;
            taskData.DEVICE_INTERACTIVE_TASK_ID = null;
        }
    }
}
