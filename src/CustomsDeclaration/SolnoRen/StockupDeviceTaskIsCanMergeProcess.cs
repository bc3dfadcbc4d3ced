/*
 * Merge rule for stock-up device tasks: a new task can join an old one only when both have the
 * same ORDER_ID.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public class StockupDeviceTaskIsCanMergeProcess : IDeviceTaskIsCanMergeProcess
    {
        public bool IsGroupForNewTask => false;

        public bool IsCanMerge
        (
            device_interactive_task oldTask,
            device_interactive_task newTask
        )
        {
            return newTask.ORDER_ID == oldTask.ORDER_ID;
        }
    }
}
