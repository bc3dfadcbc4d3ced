/*
 * Carries the part-execute mode setting for task data processing.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor
{
    public class TaskDataExecuteOptions
    {
        public TaskDataPartExecuteMode PartExecuteMode { get; set; }
    }
}
