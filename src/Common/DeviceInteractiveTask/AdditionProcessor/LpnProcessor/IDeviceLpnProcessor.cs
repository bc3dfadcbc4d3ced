/*
 * Start, Complete and Cancel share one signature: each takes a device_interactive_task plus an
 * lpnId string and returns nothing.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.AdditionProcessor.LpnProcessor
{
    public interface IDeviceLpnProcessor
    {
        void Start(device_interactive_task task, string lpnId);
        void Complete(device_interactive_task task, string lpnId);
        void Cancel(device_interactive_task task, string lpnId);
    }
}
